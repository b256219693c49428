/*
 * Sends bytes to one configured host and port over UDP through a TouchSocket session, and queues
 * each received datagram into a receive channel that ReadAllAsync drains. ConnectAsync builds a
 * new channel and session, wires the receive handler, then sets up and starts the session. A
 * failure there tears both down and surfaces as CanConnectionException, unless it was a
 * cancellation. DisconnectAsync disposes the session and completes the channel, which ends a
 * running ReadAllAsync loop. SendAsync works only after a successful ConnectAsync.
 */
using System.Runtime.CompilerServices;
using CanLink.Core.Exceptions;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace CanLink.Ethernet.Transports;

/// <summary>
/// UDP Client 传输层（使用 TouchSocket UdpSession，主动向远程设备发送数据）。
/// </summary>
internal sealed class UdpClientTransport(EthernetTransportConfig config) : IEthernetTransport
{
    private readonly EthernetTransportConfig _config = config;
    private ReceiveChannel _receiveChannel = new(4096);

    /// <summary>
    /// Null before the first connect and after any disconnect; IsConnected and SendAsync both rely
    /// on this.
    /// </summary>
    private UdpSession? _udpSession;
    private bool _isDisposed;

    /// <inheritdoc />
    public bool IsConnected => _udpSession is not null;

    /// <inheritdoc />
    public string TransportInfo => $"UDP Client → {_config.Host}:{_config.Port}";

    /// <inheritdoc />
    public async ValueTask ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A disconnect completes the channel, so every connect starts a fresh one.
        _receiveChannel = new ReceiveChannel(4096);

        // A session left by an earlier connect is released before its field is replaced.
        _udpSession?.Dispose();
        _udpSession = new UdpSession();

        _udpSession.Received = (_, e) =>
        {
            // ToArray copies the payload into a new array, so the channel holds its own bytes once
            // the handler returns.
            var bytes = e.Memory.ToArray();
            _receiveChannel.Write(bytes);
            return EasyTask.CompletedTask;
        };

        try
        {
            // Binding to port 0 lets the operating system pick a free local port.
            await _udpSession.SetupAsync(new TouchSocketConfig()
                .SetRemoteIPHost(new IPHost($"{_config.Host}:{_config.Port}"))
                .SetBindIPHost(new IPHost(0)))
                .ConfigureAwait(false);

            await _udpSession.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Nothing is bound after a failed or cancelled start, so IsConnected must read false.
            await DisconnectAsync().ConfigureAwait(false);
            // Cancellation is rethrown as is, while other failures are wrapped.
            if (ex is OperationCanceledException) throw;
            throw new CanConnectionException($"UDP Client 启动失败 {_config.Host}:{_config.Port}", ex);
        }
    }

    /// <inheritdoc />
    public ValueTask DisconnectAsync(CancellationToken cancellationToken = default)
    {
        _udpSession?.Dispose();
        _udpSession = null;
        _receiveChannel.Complete();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        if (_udpSession is null)
            throw new CanConnectionException("UDP 会话未建立");

        try
        {
            // CancellationToken.None is passed, so the caller's token does not stop a send that
            // has already started.
            await _udpSession.SendAsync(data, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CanConnectionException("UDP 发送数据失败", ex);
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The enumeration ends when DisconnectAsync completes the channel.
        await foreach (var data in _receiveChannel.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            yield return data;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // A second dispose returns at once and does not call DisconnectAsync again.
        if (_isDisposed)
            return ValueTask.CompletedTask;
        _isDisposed = true;
        return DisconnectAsync();
    }
}

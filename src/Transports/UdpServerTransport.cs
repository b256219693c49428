using System.Net;
using System.Runtime.CompilerServices;
using CanLink.Core.Exceptions;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace CanLink.Ethernet.Transports;

/// <summary>
/// UDP Server 传输层（使用 TouchSocket UdpSession 绑定端口等待设备数据，被动接收）。
/// 内部自动追踪最后通信设备的 IP:Port，以确定发送目标。
/// 适用场景：USR-CAN-E4 UDP 模式（USR 设备通过 PC 的 IP 发送数据）。
/// </summary>
internal sealed class UdpServerTransport(EthernetTransportConfig config) : IEthernetTransport
{
    private readonly EthernetTransportConfig _config = config;
    private ReceiveChannel _receiveChannel = new(4096);

    private UdpSession? _udpSession;
    private EndPoint? _remoteEndPoint;   // 最后通信的远端 EndPoint，用于发送响应
    private bool _isDisposed;

    /// <inheritdoc />
    public bool IsConnected => _udpSession is not null;

    /// <inheritdoc />
    public string TransportInfo => $"UDP Server ↻ {_config.Host}:{_config.Port}";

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
            // 保存最后通信的远端地址，用于 SendAsync 时指定目标
            _remoteEndPoint = e.EndPoint;
            // Copied so the queued packet stays valid after the handler returns; the endpoint
            // above is overwritten on every packet, from any sender.
            var bytes = e.Memory.ToArray();
            _receiveChannel.Write(bytes);
            return EasyTask.CompletedTask;
        };

        try
        {
            var bindEndPoint = string.IsNullOrEmpty(_config.Host) || _config.Host == "0.0.0.0"
                ? new IPHost(_config.Port)
                : new IPHost($"{_config.Host}:{_config.Port}");

            await _udpSession.SetupAsync(new TouchSocketConfig()
                .SetBindIPHost(bindEndPoint))
                .ConfigureAwait(false);

            await _udpSession.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Nothing is bound after a failed or cancelled start, so IsConnected must read false.
            await DisconnectAsync().ConfigureAwait(false);
            if (ex is OperationCanceledException) throw;
            throw new CanConnectionException($"UDP Server 绑定失败 {_config.Host}:{_config.Port}", ex);
        }
    }

    /// <inheritdoc />
    public ValueTask DisconnectAsync(CancellationToken cancellationToken = default)
    {
        _udpSession?.Dispose();
        _udpSession = null;
        // Ends every ReadAllAsync loop; IsConnected turns false once the session is cleared.
        _receiveChannel.Complete();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        if (_udpSession is null)
            throw new CanConnectionException("UDP 会话未建立");

        // Nothing can be sent until a device has sent at least one packet; with several devices,
        // replies go to whichever sent last.
        if (_remoteEndPoint is null)
            throw new CanConnectionException("尚未收到设备数据，无法确定远端地址");

        // The caller's token is not passed, so a send cannot be cancelled once started.
        try
        {
            // UDP Server 模式：必须指定目标 EndPoint（设备的 IP:Port）
            await _udpSession.SendAsync(_remoteEndPoint, data, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CanConnectionException("UDP 发送数据失败", ex);
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var data in _receiveChannel.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            yield return data;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        if (_isDisposed)
            return ValueTask.CompletedTask;
        // Set first so repeated calls return at once.
        _isDisposed = true;
        return DisconnectAsync();
    }
}

/*
 * Acts as a TCP client to the configured host and port through a TouchSocket TcpClient, passing
 * raw bytes both ways. Bytes arriving through the client's Received callback are copied into a
 * ReceiveChannel, and ReadAllAsync hands them to the consumer. ConnectAsync must run before
 * SendAsync, which throws CanConnectionException while no client is online. DisconnectAsync drops
 * the client and completes the channel, and DisposeAsync does this once.
 */
using System.Runtime.CompilerServices;
using CanLink.Core.Exceptions;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace CanLink.Ethernet.Transports;

/// <summary>
/// TCP Client 传输层实现
/// </summary>
internal sealed class TcpClientTransport : IEthernetTransport
{
    private readonly EthernetTransportConfig _config;
    private TcpClient? _tcpClient;
    private bool _isDisposed;
    /// <summary>
    /// Replaced on each connect, so a ReadAllAsync enumeration keeps reading the instance that was
    /// current when it began.
    /// </summary>
    private ReceiveChannel _receiveChannel = new(capacity: 4096);

    public bool IsConnected => _tcpClient?.Online ?? false;
    public string TransportInfo => $"TCP Client → {_config.Host}:{_config.Port}";

    public TcpClientTransport(EthernetTransportConfig config)
    {
        _config = config;
    }

    public async ValueTask ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A disconnect completes the channel, so every connect starts a fresh one.
        _receiveChannel = new ReceiveChannel(4096);

        // A client left by an earlier connect is released before its field is replaced.
        _tcpClient?.Dispose();
        _tcpClient = new TcpClient();

        // 绑定数据接收
        _tcpClient.Received = (client, e) =>
        {
            // ToArray copies the payload, so each queued chunk owns its bytes apart from the
            // event's memory.
            byte[] data = e.Memory.ToArray();
            _receiveChannel.Write(data);
            return EasyTask.CompletedTask;
        };

        try
        {
            await _tcpClient.SetupAsync(new TouchSocketConfig()
                .SetRemoteIPHost($"tcp://{_config.Host}:{_config.Port}"))
                .ConfigureAwait(false);

            // The 5000 is the connect timeout handed to TouchSocket; the cancellation token is not
            // passed here.
            await _tcpClient.ConnectAsync(5000).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CanConnectionException(
                $"TCP Client 连接失败 {_config.Host}:{_config.Port}", ex);
        }
    }

    public ValueTask DisconnectAsync(CancellationToken cancellationToken = default)
    {
        _tcpClient?.CloseAsync();
        _tcpClient?.Dispose();
        _tcpClient = null;
        // Completing the channel lets readers of ReadAllAsync finish instead of waiting for more
        // data.
        _receiveChannel.Complete();
        return ValueTask.CompletedTask;
    }

    public async ValueTask SendAsync(
        ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken = default)
    {
        if (_tcpClient == null || !_tcpClient.Online)
            throw new CanConnectionException("TCP 连接未建立或已断开");

        try
        {
            await _tcpClient.SendAsync(data).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CanConnectionException("TCP 发送数据失败", ex);
        }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var data in _receiveChannel.ReadAllAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            yield return data;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Repeated calls return at once, so disconnect runs only on the first dispose.
        if (_isDisposed) return ValueTask.CompletedTask;
        _isDisposed = true;
        return DisconnectAsync();
    }
}

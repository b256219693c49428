/*
 * Runs a TCP listener that admits device connections up to a configured limit, queues every
 * received payload into a receive channel, and broadcasts outgoing data to all admitted sessions.
 * ConnectAsync creates the channel and listener, registers the connect, close and receive
 * handlers, then waits until a client joins. The session list is shared between those handlers and
 * the public methods, so all access to it goes through _clientLock. DisconnectAsync completes the
 * channel, closes the sessions and releases the listener, and DisposeAsync runs it only on its
 * first call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CanLink.Core.Exceptions;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace CanLink.Ethernet.Transports;

/// <summary>
/// TCP Server 传输层实现
/// </summary>
internal sealed class TcpServerTransport : IEthernetTransport
{
    private readonly EthernetTransportConfig _config;
    /// <summary>
    /// Sessions admitted by the Connected handler; sends go to each one and IsConnected depends on
    /// the count.
    /// </summary>
    private readonly List<TcpSessionClient> _clients = new();
    private readonly object _clientLock = new();
    /// <summary>
    /// Replaced on every connect, so readers see whichever instance is current when their
    /// enumeration starts.
    /// </summary>
    private ReceiveChannel _receiveChannel = new(4096);

    private TcpService? _tcpService;
    private bool _isDisposed;

    public bool IsConnected
    {
        get
        {
            lock (_clientLock)
            {
                // True while any device session is admitted, not merely while the listener is
                // running.
                return _clients.Count > 0;
            }
        }
    }

    public string TransportInfo => $"TCP Server ↻ {_config.Host}:{_config.Port}";

    public TcpServerTransport(EthernetTransportConfig config)
    {
        _config = config;
    }

    public async ValueTask ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A disconnect completes the channel, so every connect starts a fresh one.
        _receiveChannel = new ReceiveChannel(4096);

        // A listener left by an earlier connect is released before its field is replaced.
        _tcpService?.Dispose();
        _tcpService = new TcpService();

        // 注册连接事件
        _tcpService.Connected = (client, e) =>
        {
            lock (_clientLock)
            {
                // Sessions beyond the limit are closed without being added; with MaxConnections 2
                // and two admitted, a third is refused.
                if (_clients.Count >= _config.MaxConnections)
                {
                    client.CloseAsync();
                    return EasyTask.CompletedTask;
                }

                _clients.Add(client);
            }

            return EasyTask.CompletedTask;
        };

        // 注册断开事件
        _tcpService.Closed = (client, e) =>
        {
            lock (_clientLock)
            {
                _clients.Remove(client);
            }

            return EasyTask.CompletedTask;
        };

        // 注册数据接收事件
        _tcpService.Received = (client, e) =>
        {
            // The payload is copied into a new array, so the queued bytes are independent of the
            // event's memory.
            var data = e.Memory.ToArray();
            _receiveChannel.Write(data);
            return EasyTask.CompletedTask;
        };

        try
        {
            await _tcpService.SetupAsync(new TouchSocketConfig()
                .SetListenIPHosts(new IPHost($"tcp://{_config.Host}:{_config.Port}")))
                .ConfigureAwait(false);

            await _tcpService.StartAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CanConnectionException(
                $"TCP Server 启动监听失败 {_config.Host}:{_config.Port}", ex);
        }

        // 等待至少一个客户端连接（支持 CancellationToken 和最大等待 30 秒）
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Shared deadline for the whole wait; after 30 seconds with no client, the next poll sees
        // it completed and throws.
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30), linkedCts.Token);
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                lock (_clientLock)
                {
                    if (_clients.Count > 0) return;
                }

                // 200ms 轮询间隔
                await Task.WhenAny(Task.Delay(200, cancellationToken), timeoutTask).ConfigureAwait(false);
                if (timeoutTask.IsCompleted)
                {
                    throw new CanConnectionException(
                        $"TCP Server 等待设备连接超时（30秒） {_config.Host}:{_config.Port}");
                }
            }
        }
        catch
        {
            // No device joined, so the listener is released and a retry can bind the port again.
            await DisconnectAsync().ConfigureAwait(false);
            // The original exception is rethrown after the cleanup.
            throw;
        }
    }

    public ValueTask DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Completing the channel first lets any ReadAllAsync enumeration finish.
        _receiveChannel.Complete();

        lock (_clientLock)
        {
            foreach (var client in _clients)
            {
                try { client.CloseAsync(); }
                catch { /* 忽略单个客户端关闭异常 */ }
            }
            _clients.Clear();
        }

        _tcpService?.StopAsync();
        _tcpService?.Dispose();
        // Clearing the field keeps a later connect or dispose from touching the released listener.
        _tcpService = null;

        return ValueTask.CompletedTask;
    }

    public async ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        List<TcpSessionClient> snapshot;
        lock (_clientLock)
        {
            // The copy lets the sends be awaited outside the lock while the handlers keep changing
            // the list.
            snapshot = _clients.ToList();
        }

        if (snapshot.Count == 0)
        {
            throw new CanConnectionException("无已连接的 TCP 客户端");
        }

        // 向所有已连接客户端发送（广播）
        List<Exception>? errors = null;
        foreach (var client in snapshot)
        {
            try
            {
                await client.SendAsync(data).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                (errors ??= new List<Exception>()).Add(ex);
            }
        }

        // Throws only when every send failed; with three clients and one failure, the call
        // succeeds, and with three failures, the first error is attached.
        if (errors is not null && errors.Count == snapshot.Count)
        {
            throw new CanConnectionException("所有 TCP 连接发送失败", errors[0]);
        }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Reads from the channel current at the first MoveNextAsync, so after a reconnect a new
        // enumeration is needed.
        await foreach (var data in _receiveChannel.ReadAllAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            yield return data;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The flag makes later dispose calls return without disconnecting again.
        if (_isDisposed) return;
        _isDisposed = true;

        await DisconnectAsync().ConfigureAwait(false);
    }
}

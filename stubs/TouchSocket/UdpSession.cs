// Stand-in for TouchSocket (not served here): only the members CanLink.Ethernet calls.
using System.Net;
using System.Net.Sockets;
using TouchSocket.Core;

namespace TouchSocket.Sockets;

/// <summary>
/// UDP 会话：绑定本地地址，收到的数据报经 <see cref="Received"/> 送出。
/// </summary>
public sealed class UdpSession : IDisposable
{
    private TouchSocketConfig? _config;
    private Socket? _socket;

    /// <summary>收到数据报时调用，参数带发送方地址。</summary>
    public Func<UdpSession, ReceivedDataEventArgs, Task>? Received { get; set; }

    /// <summary>应用配置。</summary>
    public Task SetupAsync(TouchSocketConfig config)
    {
        _config = config;
        return Task.CompletedTask;
    }

    /// <summary>绑定地址（未设置时为任意地址、系统分配端口）并开始接收。</summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var endPoint = (_config?.BindIPHost ?? new IPHost(0)).ToEndPoint();
        var socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(endPoint);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        _socket = socket;
        _ = Task.Run(() => ReceiveLoopAsync(socket));
        return Task.CompletedTask;
    }

    /// <summary>发往配置的远程地址。</summary>
    public Task SendAsync(ReadOnlyMemory<byte> memory, CancellationToken cancellationToken = default)
    {
        var remote = _config?.RemoteIPHost ?? throw new InvalidOperationException("未设置远程地址");
        return SendAsync(remote.ToEndPoint(), memory, cancellationToken);
    }

    /// <summary>发往指定地址。</summary>
    public async Task SendAsync(EndPoint endPoint, ReadOnlyMemory<byte> memory, CancellationToken cancellationToken = default)
    {
        var socket = _socket ?? throw new InvalidOperationException("UDP 会话未启动");
        await socket.SendToAsync(memory, SocketFlags.None, endPoint, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void Dispose() => _socket?.Dispose();

    private async Task ReceiveLoopAsync(Socket socket)
    {
        var buffer = new byte[65536];
        EndPoint anyEndPoint = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, anyEndPoint).ConfigureAwait(false);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                // An earlier datagram found no listener; the socket itself is still usable.
                continue;
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }

            var e = new ReceivedDataEventArgs(buffer.AsMemory(0, result.ReceivedBytes), result.RemoteEndPoint);
            await (Received?.Invoke(this, e) ?? Task.CompletedTask).ConfigureAwait(false);
        }
    }
}

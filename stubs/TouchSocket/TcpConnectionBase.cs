// Stand-in for TouchSocket (not served here): only the members CanLink.Ethernet calls.
using System.Net.Sockets;

namespace TouchSocket.Sockets;

/// <summary>
/// 一条 TCP 连接：收发循环与关闭，客户端与服务端会话共用。
/// </summary>
public abstract class TcpConnectionBase : IDisposable
{
    private Socket? _socket;
    private volatile bool _online;

    /// <summary>连接是否在线；对端关闭或调用 <see cref="CloseAsync"/> 后为 false。</summary>
    public bool Online => _online;

    /// <summary>发送全部字节。</summary>
    public async Task SendAsync(ReadOnlyMemory<byte> memory)
    {
        var socket = _socket;
        if (socket is null || !_online)
        {
            throw new InvalidOperationException("连接未建立或已断开");
        }

        var sent = 0;
        while (sent < memory.Length)
        {
            sent += await socket.SendAsync(memory[sent..], SocketFlags.None).ConfigureAwait(false);
        }
    }

    /// <summary>关闭连接。</summary>
    public Task CloseAsync()
    {
        _online = false;
        var socket = _socket;
        if (socket is not null)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
            }

            socket.Dispose();
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose() => CloseAsync();

    internal void Attach(Socket socket)
    {
        _socket = socket;
        _online = true;
    }

    /// <summary>读到对端关闭或连接出错为止，每次读到的字节交给 <paramref name="onReceived"/>。</summary>
    internal async Task ReceiveLoopAsync(Func<ReadOnlyMemory<byte>, Task> onReceived)
    {
        var buffer = new byte[4096];
        try
        {
            while (true)
            {
                var count = await _socket!.ReceiveAsync(buffer, SocketFlags.None).ConfigureAwait(false);
                if (count == 0)
                {
                    break;
                }

                await onReceived(buffer.AsMemory(0, count)).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }

        _online = false;
    }
}

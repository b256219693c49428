// Stand-in for TouchSocket (not served here): only the members CanLink.Ethernet calls.
using System.Net.Sockets;
using TouchSocket.Core;

namespace TouchSocket.Sockets;

/// <summary>
/// TCP 客户端：连接远程地址，收到的数据经 <see cref="Received"/> 送出。
/// </summary>
public sealed class TcpClient : TcpConnectionBase
{
    private TouchSocketConfig? _config;

    /// <summary>收到数据时调用。</summary>
    public Func<TcpClient, ReceivedDataEventArgs, Task>? Received { get; set; }

    /// <summary>应用配置。</summary>
    public Task SetupAsync(TouchSocketConfig config)
    {
        _config = config;
        return Task.CompletedTask;
    }

    /// <summary>连接远程地址并开始接收。</summary>
    /// <param name="millisecondsTimeout">连接超时（毫秒）。</param>
    /// <exception cref="TimeoutException">超时仍未连上。</exception>
    public async Task ConnectAsync(int millisecondsTimeout)
    {
        var endPoint = (_config?.RemoteIPHost ?? throw new InvalidOperationException("未设置远程地址")).ToEndPoint();
        var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        using var timeout = new CancellationTokenSource(millisecondsTimeout);
        try
        {
            await socket.ConnectAsync(endPoint, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            socket.Dispose();
            throw new TimeoutException($"连接 {endPoint} 超时");
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        Attach(socket);
        _ = Task.Run(() => ReceiveLoopAsync(memory =>
            Received?.Invoke(this, new ReceivedDataEventArgs(memory)) ?? Task.CompletedTask));
    }
}

/// <summary>
/// TCP 服务端上的一个已连接会话。
/// </summary>
public sealed class TcpSessionClient : TcpConnectionBase
{
}

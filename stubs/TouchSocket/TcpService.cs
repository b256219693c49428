// Stand-in for TouchSocket (not served here): only the members CanLink.Ethernet calls.
using System.Net.Sockets;
using TouchSocket.Core;

namespace TouchSocket.Sockets;

/// <summary>
/// TCP 服务端：监听地址，为每个连接建立会话并报告连接、数据与断开。
/// </summary>
public sealed class TcpService : IDisposable
{
    private readonly List<TcpSessionClient> _sessions = [];
    private TouchSocketConfig? _config;
    private Socket? _listener;

    /// <summary>会话连上后、开始接收前调用。</summary>
    public Func<TcpSessionClient, EventArgs, Task>? Connected { get; set; }

    /// <summary>会话断开后调用。</summary>
    public Func<TcpSessionClient, EventArgs, Task>? Closed { get; set; }

    /// <summary>会话收到数据时调用。</summary>
    public Func<TcpSessionClient, ReceivedDataEventArgs, Task>? Received { get; set; }

    /// <summary>应用配置。</summary>
    public Task SetupAsync(TouchSocketConfig config)
    {
        _config = config;
        return Task.CompletedTask;
    }

    /// <summary>开始监听。</summary>
    public Task StartAsync()
    {
        var endPoint = (_config?.ListenIPHost ?? throw new InvalidOperationException("未设置监听地址")).ToEndPoint();
        var listener = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            listener.Bind(endPoint);
            listener.Listen();
        }
        catch
        {
            listener.Dispose();
            throw;
        }

        _listener = listener;
        _ = Task.Run(() => AcceptLoopAsync(listener));
        return Task.CompletedTask;
    }

    /// <summary>停止监听并关闭所有会话。</summary>
    public Task StopAsync()
    {
        _listener?.Dispose();
        _listener = null;

        TcpSessionClient[] sessions;
        lock (_sessions)
        {
            sessions = [.. _sessions];
        }

        foreach (var session in sessions)
        {
            session.Dispose();
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose() => StopAsync();

    private async Task AcceptLoopAsync(Socket listener)
    {
        while (true)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => RunSessionAsync(socket));
        }
    }

    private async Task RunSessionAsync(Socket socket)
    {
        var session = new TcpSessionClient();
        session.Attach(socket);
        lock (_sessions)
        {
            _sessions.Add(session);
        }

        try
        {
            await (Connected?.Invoke(session, EventArgs.Empty) ?? Task.CompletedTask).ConfigureAwait(false);
            await session.ReceiveLoopAsync(memory =>
                Received?.Invoke(session, new ReceivedDataEventArgs(memory)) ?? Task.CompletedTask).ConfigureAwait(false);
        }
        finally
        {
            session.Dispose();
            lock (_sessions)
            {
                _sessions.Remove(session);
            }

            await (Closed?.Invoke(session, EventArgs.Empty) ?? Task.CompletedTask).ConfigureAwait(false);
        }
    }
}

// Stand-in for TouchSocket (not served here): only the members CanLink.Ethernet calls.
using System.Net;
using System.Net.Sockets;

namespace TouchSocket.Sockets;

/// <summary>
/// 主机地址：解析 "tcp://host:port"、"host:port" 或单独的端口（任意地址）。
/// </summary>
public sealed class IPHost
{
    /// <summary>从文本解析地址。</summary>
    /// <param name="value">"tcp://host:port"、"host:port" 或端口。</param>
    public IPHost(string value)
    {
        var schemeEnd = value.IndexOf("://", StringComparison.Ordinal);
        var text = schemeEnd < 0 ? value : value[(schemeEnd + 3)..];
        var colon = text.LastIndexOf(':');
        Host = colon < 0 ? IPAddress.Any.ToString() : text[..colon];
        Port = int.Parse(colon < 0 ? text : text[(colon + 1)..]);
    }

    /// <summary>任意地址上的端口。</summary>
    /// <param name="port">端口，0 表示由系统分配。</param>
    public IPHost(int port)
    {
        Host = IPAddress.Any.ToString();
        Port = port;
    }

    /// <summary>主机名或 IP。</summary>
    public string Host { get; }

    /// <summary>端口。</summary>
    public int Port { get; }

    internal IPEndPoint ToEndPoint()
    {
        var address = IPAddress.TryParse(Host, out var parsed)
            ? parsed
            : Dns.GetHostAddresses(Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        return new IPEndPoint(address, Port);
    }
}

/// <summary>
/// 收到数据的事件参数。
/// </summary>
/// <param name="memory">收到的字节，仅在处理期间有效。</param>
/// <param name="endPoint">发送方地址（UDP）。</param>
public sealed class ReceivedDataEventArgs(ReadOnlyMemory<byte> memory, EndPoint? endPoint = null) : EventArgs
{
    /// <summary>收到的字节。</summary>
    public ReadOnlyMemory<byte> Memory { get; } = memory;

    /// <summary>发送方地址（UDP）。</summary>
    public EndPoint? EndPoint { get; } = endPoint;
}

namespace CanLink.Ethernet.Transports;

/// <summary>
/// 以太网传输层：收发原始字节，不关心 CAN 帧格式。
/// </summary>
public interface IEthernetTransport : IAsyncDisposable
{
    /// <summary>是否已连接。</summary>
    bool IsConnected { get; }

    /// <summary>传输层描述，如模式与地址。</summary>
    string TransportInfo { get; }

    /// <summary>建立连接。</summary>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>断开连接，并结束正在进行的读取。</summary>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>发送原始字节。</summary>
    /// <param name="data">待发送的数据。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    /// <summary>逐个读取收到的数据包，断开连接时结束。</summary>
    /// <param name="cancellationToken">取消令牌。</param>
    IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(CancellationToken cancellationToken = default);
}

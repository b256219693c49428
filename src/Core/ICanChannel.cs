namespace CanLink.Core;

/// <summary>
/// CAN 设备上的一路通道。
/// </summary>
public interface ICanChannel
{
    /// <summary>通道配置。</summary>
    CanChannelConfig Config { get; }

    /// <summary>启动通道。</summary>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask StartAsync(CancellationToken cancellationToken = default);

    /// <summary>关闭通道。</summary>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask CloseAsync(CancellationToken cancellationToken = default);

    /// <summary>发送一帧。</summary>
    /// <param name="frame">待发送的帧。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken = default);

    /// <summary>取出已接收的帧，不等待。</summary>
    /// <param name="buffer">接收帧的缓冲区。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>写入缓冲区的帧数，可能为 0。</returns>
    int Receive(Span<CanFrame> buffer, CancellationToken cancellationToken = default);

    /// <summary>清空接收缓冲区。</summary>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask ClearBufferAsync(CancellationToken cancellationToken = default);

    /// <summary>修改波特率。</summary>
    /// <param name="baudRate">新的波特率。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default);
}

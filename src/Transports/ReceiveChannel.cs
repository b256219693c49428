/*
 * Carries payloads from TouchSocket's callback thread to async readers through a bounded channel
 * (capacity 4096 by default).
 */
using System.Threading.Channels;

namespace CanLink.Ethernet.Transports;

/// <summary>
/// 线程安全的接收数据通道（生产者-消费者模式）。
/// 用于将 TouchSocket 回调线程的数据传递到上层异步读取循环。
/// </summary>
internal sealed class ReceiveChannel : IDisposable
{
    private readonly Channel<ReadOnlyMemory<byte>> _channel;

    public ReceiveChannel(int capacity = 4096)
    {
        // With DropOldest, a write into a full buffer succeeds and evicts the oldest item; for
        // example, a 4097th unread message discards the first. SingleWriter assumes one producer.
        _channel = Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = true
        });
    }

    /// <summary>写入数据（由 TouchSocket 回调线程调用）。</summary>
    public void Write(ReadOnlyMemory<byte> data)
    {
        // The result is ignored, so writes after Complete are dropped silently.
        _channel.Writer.TryWrite(data);
    }

    /// <summary>完成写入（断开连接时调用）。</summary>
    public void Complete()
    {
        // TryComplete lets both Disconnect and Dispose call this without throwing.
        _channel.Writer.TryComplete();
    }

    /// <summary>异步枚举所有接收到的数据。</summary>
    public IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(CancellationToken cancellationToken = default)
    {
        return _channel.Reader.ReadAllAsync(cancellationToken);
    }

    public void Dispose()
    {
        Complete();
    }
}

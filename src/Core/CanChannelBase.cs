/*
 * Keeps send and receive refused until StartAsync has run, and passes the real hardware work to
 * subclasses through the protected abstract hooks. StartAsync and CloseAsync only flip a flag, so
 * they complete at once without touching hardware and ignore the token. ClearBufferAsync and
 * UpdateBaudRateAsync skip the started check and go straight to the subclass, so they work on a
 * closed channel too.
 */
using CanLink.Core.Exceptions;

namespace CanLink.Core;

/// <summary>
/// 通道基类：未启动的通道拒绝收发，其余交给派生类。
/// </summary>
/// <param name="config">通道配置。</param>
public abstract class CanChannelBase(CanChannelConfig config) : ICanChannel
{
    /// <summary>
    /// Volatile so that a start or close made on one thread is seen by Send or Receive running on
    /// another without a lock.
    /// </summary>
    private volatile bool _isStarted;

    /// <inheritdoc />
    public CanChannelConfig Config { get; } = config;

    /// <inheritdoc />
    public ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        _isStarted = true;
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask CloseAsync(CancellationToken cancellationToken = default)
    {
        _isStarted = false;
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken = default)
    {
        // A channel that is not started throws here, synchronously, before a ValueTask exists, so
        // the caller sees the exception at the call and not when awaiting.
        ThrowIfNotStarted();
        return SendFrameAsync(frame, cancellationToken);
    }

    /// <inheritdoc />
    public int Receive(Span<CanFrame> buffer, CancellationToken cancellationToken = default)
    {
        ThrowIfNotStarted();
        // The return value is whatever the subclass reports, which may be 0 when nothing has
        // arrived.
        return ReadFrames(buffer, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask ClearBufferAsync(CancellationToken cancellationToken = default) =>
        ClearHardwareBufferAsync(cancellationToken);

    /// <inheritdoc />
    public abstract ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default);

    /// <summary>把一帧交给硬件发送。</summary>
    protected abstract ValueTask SendFrameAsync(CanFrame frame, CancellationToken cancellationToken = default);

    /// <summary>清空硬件接收缓冲区。</summary>
    protected abstract ValueTask ClearHardwareBufferAsync(CancellationToken cancellationToken);

    /// <summary>把已接收的帧读入缓冲区，返回帧数。</summary>
    protected abstract int ReadFrames(Span<CanFrame> buffer, CancellationToken cancellationToken);

    private void ThrowIfNotStarted()
    {
        if (!_isStarted)
        {
            // The channel index from the config travels in the exception, so a caller handling
            // several channels can tell which one was not started.
            throw new CanChannelException(Config.Index, "通道未启动");
        }
    }
}

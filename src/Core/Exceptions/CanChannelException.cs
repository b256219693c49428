namespace CanLink.Core.Exceptions;

/// <summary>
/// 某一路通道上的错误。
/// </summary>
public class CanChannelException : Exception
{
    /// <summary>初始化 <see cref="CanChannelException"/> 实例。</summary>
    public CanChannelException(int channelIndex, string message)
        : base(message)
    {
        ChannelIndex = channelIndex;
    }

    /// <summary>初始化带内部异常的 <see cref="CanChannelException"/> 实例。</summary>
    public CanChannelException(int channelIndex, string message, Exception innerException)
        : base(message, innerException)
    {
        ChannelIndex = channelIndex;
    }

    /// <summary>出错的通道索引。</summary>
    public int ChannelIndex { get; }
}

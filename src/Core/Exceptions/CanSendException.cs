namespace CanLink.Core.Exceptions;

/// <summary>
/// 通道发送 CAN 帧失败。
/// </summary>
public sealed class CanSendException : CanChannelException
{
    /// <summary>初始化 <see cref="CanSendException"/> 实例。</summary>
    public CanSendException(int channelIndex, string message)
        : base(channelIndex, message)
    {
    }

    /// <summary>初始化带内部异常的 <see cref="CanSendException"/> 实例。</summary>
    public CanSendException(int channelIndex, string message, Exception innerException)
        : base(channelIndex, message, innerException)
    {
    }
}

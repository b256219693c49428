namespace CanLink.Core.Exceptions;

/// <summary>
/// 与设备的连接失败或已断开。
/// </summary>
public sealed class CanConnectionException : Exception
{
    /// <summary>初始化 <see cref="CanConnectionException"/> 实例。</summary>
    public CanConnectionException(string message)
        : base(message)
    {
    }

    /// <summary>初始化带内部异常的 <see cref="CanConnectionException"/> 实例。</summary>
    public CanConnectionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

namespace CanLink.Core;

/// <summary>
/// CAN 设备信息。
/// </summary>
public sealed class CanDeviceInfo
{
    /// <summary>设备名称。</summary>
    public required string DeviceName { get; init; }

    /// <summary>序列号；未连接过时为 null。</summary>
    public string? SerialNumber { get; init; }

    /// <summary>通道数量。</summary>
    public uint ChannelCount { get; init; }
}

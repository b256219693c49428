namespace CanLink.Core;

/// <summary>
/// 一帧 CAN 报文。
/// </summary>
/// <param name="id">帧 ID。</param>
/// <param name="data">数据段。</param>
/// <param name="isExtended">是否为扩展帧。</param>
/// <param name="isRemote">是否为远程帧。</param>
/// <param name="isCanFd">是否为 CAN FD 帧。</param>
public readonly struct CanFrame(uint id, ReadOnlyMemory<byte> data, bool isExtended, bool isRemote, bool isCanFd)
{
    /// <summary>帧 ID。</summary>
    public uint Id { get; } = id;

    /// <summary>数据段。</summary>
    public ReadOnlyMemory<byte> Data { get; } = data;

    /// <summary>是否为扩展帧（29 位 ID）。</summary>
    public bool IsExtended { get; } = isExtended;

    /// <summary>是否为远程帧。</summary>
    public bool IsRemote { get; } = isRemote;

    /// <summary>是否为 CAN FD 帧。</summary>
    public bool IsCanFd { get; } = isCanFd;
}

/*
 * Converts between CanFrame and the E02's fixed 13-byte record: an info byte, a 4-byte big-endian
 * ID and an 8-byte data field padded with zeros. WriteFrame encodes a record, while TryParse and
 * ConsumeOne decode one using the shared TryParseFrame.
 */
using System.Buffers.Binary;
using CanLink.Core;

namespace CanLink.Ethernet;

/// <summary>
/// ECAN-E02 帧解析器，负责 13 字节定长帧的编码与解码。
/// </summary>
internal static class EbyteE02FrameParser
{
    /// <summary>单帧字节数固定为 13 字节。</summary>
    public const int FrameSize = 13;

    /// <summary>
    /// E02 混合透传模式最大分帧数：每个 TCP/UDP 报文最多 50 帧。
    /// </summary>
    public const int MaxFramesPerPacket = 50;

    /// <summary>CAN 数据段固定占位长度。</summary>
    private const int DataLength = 8;

    /// <summary>
    /// 将指定 CAN 帧编码到目标缓冲区（固定 13 字节）。
    /// </summary>
    /// <param name="frame">待编码的 CAN 帧。</param>
    /// <param name="destination">目标缓冲区，长度至少为 <see cref="FrameSize"/> 字节。</param>
    public static void WriteFrame(in CanFrame frame, Span<byte> destination)
    {
        // The length check applies to the destination span only; any bytes past 13 are left
        // untouched.
        if (destination.Length < FrameSize)
        {
            throw new ArgumentException(
                $"目标缓冲长度不足，需要 {FrameSize} 字节。",
                nameof(destination));
        }

        var data = frame.Data.Span;
        // Data must be 0 to 8 bytes, because the DLC is stored in only 4 bits and the data field
        // is 8 bytes.
        if (data.Length > DataLength)
        {
            throw new InvalidOperationException(
                $"ECAN-E02 仅支持 0~8 字节数据帧，收到 {data.Length} 字节。");
        }

        // 帧信息字节：IDE(bit7) | RTR(bit6) | DLC(bit3~0)
        var info = (byte)((frame.IsExtended ? 0x80 : 0)
                        | (frame.IsRemote ? 0x40 : 0)
                        | (data.Length & 0x0F));

        destination[0] = info;
        BinaryPrimitives.WriteUInt32BigEndian(destination.Slice(1, 4), frame.Id);
        data.CopyTo(destination.Slice(5, DataLength));
        // This zero-fills the unused tail. With 3 data bytes, bytes 8–12 become 0.
        destination.Slice(5 + data.Length, DataLength - data.Length).Clear();
    }

    /// <summary>
    /// 从字节序列尝试解析 CAN 帧，最多填满 <paramref name="frames"/> 缓冲区。
    /// </summary>
    /// <param name="source">待解析的原始字节数据。</param>
    /// <param name="frames">解析出的 CAN 帧填充到此缓冲区。</param>
    /// <returns>实际解析出的帧数量。</returns>
    public static int TryParse(Span<byte> source, Span<CanFrame> frames)
    {
        var count = 0;
        var offset = 0;
        // This is the scan limit. With 40 source bytes and room for 10 frames, min(10, 3) gives 3.
        var maxScan = Math.Min(frames.Length, source.Length / FrameSize);

        while (count < maxScan)
        {
            // Parsing stops at the first record whose DLC is over 8, so later records are not
            // returned.
            if (source.Length - offset < FrameSize || !TryParseFrame(source.Slice(offset, FrameSize), out var frame))
            {
                break;
            }

            frames[count++] = frame;
            offset += FrameSize;
        }

        return count;
    }

    /// <summary>
    /// 从前端提取并消耗一个 13 字节定长帧，用于接收端解析分包数据。
    /// </summary>
    /// <param name="source">待解析的字节流。</param>
    /// <param name="frame">解析出的 CAN 帧。</param>
    /// <returns>剩余可继续解析的数据切片；若不足 13 字节或解析失败则原样返回。</returns>
    public static Span<byte> ConsumeOne(Span<byte> source, out CanFrame frame)
    {
        if (source.Length < FrameSize || !TryParseFrame(source.Slice(0, FrameSize), out frame))
        {
            frame = default;
            // On failure the same span comes back unchanged, so a caller can tell that nothing was
            // consumed by comparing lengths.
            return source;
        }

        return source.Slice(FrameSize);
    }

    private static bool TryParseFrame(ReadOnlySpan<byte> slice, out CanFrame frame)
    {
        var info = slice[0];
        var isExtended = (info & 0x80) != 0;
        var isRemote = (info & 0x40) != 0;
        var dlc = info & 0x0F;

        if (dlc > DataLength)
        {
            frame = default;
            return false;
        }

        var id = BinaryPrimitives.ReadUInt32BigEndian(slice.Slice(1, 4));
        var data = new byte[dlc];
        slice.Slice(5, dlc).CopyTo(data);

        frame = new CanFrame(id, data, isExtended, isRemote, false);
        return true;
    }
}

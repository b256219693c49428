/*
 * Holds one channel's settings (index, auto-start flag, receive buffer capacity) and checks that a
 * set of configs uses no channel index twice.
 */
namespace CanLink.Core;

/// <summary>
/// CAN 通道配置。
/// </summary>
public sealed class CanChannelConfig
{
    /// <summary>通道索引。</summary>
    public int Index { get; init; }

    /// <summary>设备连接后是否自动启动该通道。</summary>
    public bool AutoStart { get; init; }

    /// <summary>接收缓冲区可容纳的帧数（默认 1024）。</summary>
    public int ReceiveBufferCapacity { get; init; } = 1024;

    /// <summary>
    /// 校验通道索引不重复。
    /// </summary>
    /// <param name="configs">通道配置集合。</param>
    /// <param name="paramName">异常中报告的参数名。</param>
    /// <exception cref="ArgumentException">存在重复的通道索引。</exception>
    public static void ValidateUniqueIndices(IEnumerable<CanChannelConfig> configs, string paramName)
    {
        // Indices seen so far. An empty collection passes without throwing.
        var seen = new HashSet<int>();
        foreach (var config in configs)
        {
            // Add returns false for an index already present, so indices 0, 1, 0 throw on the
            // third config.
            if (!seen.Add(config.Index))
            {
                throw new ArgumentException($"通道索引重复: {config.Index}", paramName);
            }
        }
    }
}

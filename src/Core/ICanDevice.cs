namespace CanLink.Core;

/// <summary>
/// CAN 设备。
/// </summary>
public interface ICanDevice : IAsyncDisposable
{
    /// <summary>设备名称。</summary>
    string DeviceName { get; }

    /// <summary>设备序列号；未连接过时为 null。</summary>
    string? SerialNumber { get; }

    /// <summary>设备是否已连接。</summary>
    bool IsConnected { get; }

    /// <summary>设备的通道；连接后才有内容。</summary>
    IReadOnlyList<ICanChannel> Channels { get; }

    /// <summary>连接设备，并启动配置为自动启动的通道。</summary>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>断开设备并关闭所有通道。</summary>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>读取设备信息。</summary>
    /// <param name="cancellationToken">取消令牌。</param>
    ValueTask<CanDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>设备支持的波特率。</summary>
    IReadOnlyList<CanBaudRate> GetSupportedBaudRates();
}

using TouchSocket.Mqtt;

namespace CanLink.Ethernet.Transports;

/// <summary>
/// 以太网传输层配置。
/// </summary>
public sealed class EthernetTransportConfig
{
    /// <summary>网络模式（必填）。</summary>
    public required EthernetTransportMode Mode { get; init; }

    /// <summary>远程主机 IP 或客户端侧指定 IP（TCP/UDP 模式）。</summary>
    public string Host { get; init; } = "192.168.3.7";

    /// <summary>TCP/UDP 端口号（默认 8881）。</summary>
    public int Port { get; init; } = 8881;

    /// <summary>TCP Server 最大连接数（默认 10）。</summary>
    public int MaxConnections { get; init; } = 10;

    /// <summary>MQTT 客户端 ID（可选）。</summary>
    public string? MqttClientId { get; init; }

    /// <summary>MQTT 用户名。</summary>
    public string? MqttUsername { get; init; }

    /// <summary>MQTT 密码。</summary>
    public string? MqttPassword { get; init; }

    /// <summary>MQTT 订阅主题（数据入口）。</summary>
    public string? MqttSubscribeTopic { get; init; }

    /// <summary>MQTT 发布主题（数据出口）。</summary>
    public string? MqttPublishTopic { get; init; }
}

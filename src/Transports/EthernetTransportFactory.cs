namespace CanLink.Ethernet.Transports;

/// <summary>
/// 以太网传输层工厂类，统一管理各模式传输层实例的创建。
/// </summary>
public static class EthernetTransportFactory
{
    /// <summary>
    /// 根据配置创建对应模式的以太网传输层实例。
    /// </summary>
    /// <param name="config">传输层配置。</param>
    /// <returns>对应模式的 <see cref="IEthernetTransport"/> 实例。</returns>
    /// <exception cref="ArgumentNullException">配置为 null。</exception>
    /// <exception cref="ArgumentOutOfRangeException">传输模式不受支持。</exception>
    public static IEthernetTransport Create(EthernetTransportConfig config)
    {
        // The shortcut methods below build a config and come here. Fields they leave out keep
        // their defaults: MaxConnections stays 10, and all MQTT fields stay null for the TCP and
        // UDP modes.
        ArgumentNullException.ThrowIfNull(config);

        // Any Mode value outside the five handled here, such as a cast integer, throws
        // ArgumentOutOfRangeException. For MQTT, Host and Port carry the broker address, and a
        // null publish topic is passed on as is.
        return config.Mode switch
        {
            EthernetTransportMode.TcpClient => new TcpClientTransport(config),
            EthernetTransportMode.TcpServer => new TcpServerTransport(config),
            EthernetTransportMode.UdpClient => new UdpClientTransport(config),
            EthernetTransportMode.UdpServer => new UdpServerTransport(config),
            EthernetTransportMode.MqttClient => new MqttClientTransport(config),
            _ => throw new ArgumentOutOfRangeException(nameof(config), $"不支持的传输模式: {config.Mode}"),
        };
    }

    /// <summary>
    /// 快捷方法：创建 TCP 客户端传输层。
    /// </summary>
    /// <param name="host">远程主机地址。</param>
    /// <param name="port">远程主机端口。</param>
    public static IEthernetTransport CreateTcpClient(string host, int port) =>
        Create(new EthernetTransportConfig { Mode = EthernetTransportMode.TcpClient, Host = host, Port = port });

    /// <summary>
    /// 快捷方法：创建 TCP 服务端传输层。
    /// </summary>
    /// <param name="listenHost">监听地址。</param>
    /// <param name="port">监听端口。</param>
    /// <param name="maxConnections">最大连接数。</param>
    public static IEthernetTransport CreateTcpServer(string listenHost, int port, int maxConnections = 10) =>
        Create(new EthernetTransportConfig
        {
            Mode = EthernetTransportMode.TcpServer,
            Host = listenHost,
            Port = port,
            MaxConnections = maxConnections,
        });

    /// <summary>
    /// 快捷方法：创建 UDP 客户端传输层。
    /// </summary>
    /// <param name="host">远程主机地址。</param>
    /// <param name="port">远程主机端口。</param>
    public static IEthernetTransport CreateUdpClient(string host, int port) =>
        Create(new EthernetTransportConfig { Mode = EthernetTransportMode.UdpClient, Host = host, Port = port });

    /// <summary>
    /// 快捷方法：创建 UDP 服务端传输层。
    /// </summary>
    /// <param name="listenHost">监听地址。</param>
    /// <param name="port">监听端口。</param>
    public static IEthernetTransport CreateUdpServer(string listenHost, int port) =>
        Create(new EthernetTransportConfig { Mode = EthernetTransportMode.UdpServer, Host = listenHost, Port = port });

    /// <summary>
    /// 快捷方法：创建 MQTT 客户端传输层。
    /// </summary>
    /// <param name="brokerHost">MQTT Broker 地址。</param>
    /// <param name="brokerPort">MQTT Broker 端口。</param>
    /// <param name="subscribeTopic">订阅主题（数据入口）。</param>
    /// <param name="publishTopic">发布主题（数据出口）。</param>
    /// <param name="clientId">客户端 ID（可选）。</param>
    /// <param name="username">用户名（可选）。</param>
    /// <param name="password">密码（可选）。</param>
    public static IEthernetTransport CreateMqttClient(
        string brokerHost,
        int brokerPort,
        string subscribeTopic,
        string? publishTopic = null,
        string? clientId = null,
        string? username = null,
        string? password = null) =>
        Create(new EthernetTransportConfig
        {
            Mode = EthernetTransportMode.MqttClient,
            Host = brokerHost,
            Port = brokerPort,
            MqttSubscribeTopic = subscribeTopic,
            MqttPublishTopic = publishTopic,
            MqttClientId = clientId,
            MqttUsername = username,
            MqttPassword = password,
        });
}

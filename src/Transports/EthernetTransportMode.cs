namespace CanLink.Ethernet.Transports;

/// <summary>
/// 以太网传输方式。
/// </summary>
public enum EthernetTransportMode
{
    /// <summary>
    /// TCP Client：主动连接服务端（USR-CAN-E4 TCP Client 模式）。
    /// </summary>
    TcpClient = 0,

    /// <summary>
    /// TCP Server：监听端口等待客户端连接（USR-CAN-E4 TCP Server 模式）。
    /// </summary>
    TcpServer = 1,

    /// <summary>
    /// UDP Client：向目标地址发送 UDP 数据包（USR-CAN-E4 UDP Client 模式）。
    /// </summary>
    UdpClient = 2,

    /// <summary>
    /// UDP Server：绑定本地端口等待 UDP 数据包（USR-CAN-E4 UDP Server 模式）。
    /// </summary>
    UdpServer = 3,

    /// <summary>
    /// MQTT Client：连接 MQTT Broker（USR-CAN-E4 MQTT 模式）。
    /// </summary>
    MqttClient = 4,
}

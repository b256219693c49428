// Stand-in for TouchSocket (not served here): only the members CanLink.Ethernet calls.
using System.Buffers;
using TouchSocket.Core;

namespace TouchSocket.Mqtt;

/// <summary>
/// MQTT 协议版本，数值为协议级别。
/// </summary>
public enum MqttProtocolVersion
{
    /// <summary>MQTT 3.1.1。</summary>
    V311 = 4,
}

/// <summary>
/// 服务质量等级。
/// </summary>
public enum QosLevel
{
    /// <summary>最多一次。</summary>
    AtMostOnce = 0,
}

/// <summary>
/// MQTT 连接选项。
/// </summary>
public sealed class MqttConnectOptions
{
    /// <summary>客户端 ID。</summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>协议版本。</summary>
    public MqttProtocolVersion Version { get; set; } = MqttProtocolVersion.V311;

    /// <summary>心跳间隔（秒）。</summary>
    public ushort KeepAlive { get; set; } = 60;

    /// <summary>是否清除会话。</summary>
    public bool CleanSession { get; set; } = true;

    /// <summary>用户名；为 null 时不发送凭据。</summary>
    public string? UserName { get; set; }

    /// <summary>密码。</summary>
    public string? Password { get; set; }
}

/// <summary>
/// 订阅一个主题的请求。
/// </summary>
/// <param name="topic">主题。</param>
/// <param name="qosLevel">服务质量等级。</param>
public sealed class SubscribeRequest(string topic, QosLevel qosLevel)
{
    /// <summary>主题。</summary>
    public string Topic { get; } = topic;

    /// <summary>服务质量等级。</summary>
    public QosLevel QosLevel { get; } = qosLevel;
}

/// <summary>
/// 订阅报文。
/// </summary>
/// <param name="requests">各主题的订阅请求。</param>
public sealed class MqttSubscribeMessage(params SubscribeRequest[] requests)
{
    /// <summary>各主题的订阅请求。</summary>
    public IReadOnlyList<SubscribeRequest> Requests { get; } = requests;
}

/// <summary>
/// 发布报文。
/// </summary>
/// <param name="topicName">主题。</param>
/// <param name="retain">是否保留。</param>
/// <param name="qosLevel">服务质量等级。</param>
/// <param name="payload">负载。</param>
public sealed class MqttPublishMessage(string topicName, bool retain, QosLevel qosLevel, byte[] payload)
{
    /// <summary>主题。</summary>
    public string TopicName { get; } = topicName;

    /// <summary>是否保留。</summary>
    public bool Retain { get; } = retain;

    /// <summary>服务质量等级。</summary>
    public QosLevel QosLevel { get; } = qosLevel;

    /// <summary>负载。</summary>
    public byte[] Payload { get; } = payload;
}

/// <summary>
/// 收到的消息。
/// </summary>
/// <param name="payload">负载。</param>
public sealed class MqttMessage(ReadOnlySequence<byte> payload)
{
    /// <summary>负载，可能由多段组成。</summary>
    public ReadOnlySequence<byte> Payload { get; } = payload;
}

/// <summary>
/// 收到消息的事件参数。
/// </summary>
/// <param name="mqttMessage">收到的消息。</param>
public sealed class MqttReceivedEventArgs(MqttMessage mqttMessage) : EventArgs
{
    /// <summary>收到的消息。</summary>
    public MqttMessage MqttMessage { get; } = mqttMessage;
}

/// <summary>
/// 注册 MQTT 插件。
/// </summary>
public static class MqttPluginManagerExtensions
{
    /// <summary>注册收到消息时调用的处理委托。</summary>
    public static PluginManager AddMqttReceivedPlugin(this PluginManager manager, Func<MqttTcpClient, MqttReceivedEventArgs, Task> handler)
    {
        manager.Handlers.Add(handler);
        return manager;
    }
}

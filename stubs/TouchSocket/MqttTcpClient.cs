// Stand-in for TouchSocket (not served here): only the members CanLink.Ethernet calls.
// The MQTT protocol itself is handed on to the MQTTnet package.
using MQTTnet;
using MQTTnet.Protocol;
using TouchSocket.Core;
using MqttNetProtocolVersion = MQTTnet.Formatter.MqttProtocolVersion;

namespace TouchSocket.Mqtt;

/// <summary>
/// MQTT 客户端：连接、订阅、发布；收到的消息交给 <see cref="MqttPluginManagerExtensions.AddMqttReceivedPlugin"/> 注册的处理委托。
/// </summary>
public sealed class MqttTcpClient : IDisposable
{
    private readonly MqttClientFactory _factory = new();
    private readonly IMqttClient _client;
    private TouchSocketConfig? _config;

    /// <summary>初始化 <see cref="MqttTcpClient"/> 实例。</summary>
    public MqttTcpClient()
    {
        _client = _factory.CreateMqttClient();
        _client.ApplicationMessageReceivedAsync += OnMessageReceivedAsync;
    }

    /// <summary>是否已连接到代理。</summary>
    public bool Online => _client.IsConnected;

    /// <summary>应用配置。</summary>
    public Task SetupAsync(TouchSocketConfig config)
    {
        _config = config;
        return Task.CompletedTask;
    }

    /// <summary>按配置的远程地址与连接选项连接代理。</summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        var remote = _config?.RemoteIPHost ?? throw new InvalidOperationException("未设置代理地址");
        var options = new MqttConnectOptions();
        _config.ConfigureMqttConnectOptions?.Invoke(options);

        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(remote.Host, remote.Port)
            .WithClientId(options.ClientId)
            .WithProtocolVersion((MqttNetProtocolVersion)options.Version)
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(options.KeepAlive))
            .WithCleanSession(options.CleanSession);
        if (options.UserName is not null)
        {
            builder = builder.WithCredentials(options.UserName, options.Password);
        }

        await _client.ConnectAsync(builder.Build(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>订阅消息中的各主题。</summary>
    public async Task SubscribeAsync(MqttSubscribeMessage message)
    {
        var builder = _factory.CreateSubscribeOptionsBuilder();
        foreach (var request in message.Requests)
        {
            builder = builder.WithTopicFilter(request.Topic, (MqttQualityOfServiceLevel)request.QosLevel);
        }

        await _client.SubscribeAsync(builder.Build()).ConfigureAwait(false);
    }

    /// <summary>发布一条消息。</summary>
    public async Task PublishAsync(MqttPublishMessage message)
    {
        var applicationMessage = new MqttApplicationMessageBuilder()
            .WithTopic(message.TopicName)
            .WithRetainFlag(message.Retain)
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)message.QosLevel)
            .WithPayload(message.Payload)
            .Build();
        await _client.PublishAsync(applicationMessage).ConfigureAwait(false);
    }

    /// <summary>断开与代理的连接。</summary>
    /// <param name="msg">断开说明；MQTT 3.1.1 的断开报文不带原因，故不发送。</param>
    public Task CloseAsync(string msg) => _client.DisconnectAsync();

    /// <inheritdoc />
    public void Dispose() => _client.Dispose();

    private async Task OnMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        var args = new MqttReceivedEventArgs(new MqttMessage(e.ApplicationMessage.Payload));
        foreach (var handler in _config?.Plugins.Handlers.OfType<Func<MqttTcpClient, MqttReceivedEventArgs, Task>>() ?? [])
        {
            await handler(this, args).ConfigureAwait(false);
        }
    }
}

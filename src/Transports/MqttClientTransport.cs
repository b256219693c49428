/*
 * Connects to an MQTT broker over TCP, subscribes to one topic, exposes incoming payloads as an
 * async byte stream, and publishes outgoing data to a topic. ConnectAsync builds a fresh
 * ReceiveChannel and client. It registers a receive plugin that copies each payload into that
 * channel, connects, and then subscribes. ReadAllAsync drains the channel. DisconnectAsync
 * completes the channel, which ends readers, and releases the client, so SendAsync fails until the
 * next connect.
 */
using CanLink.Core.Exceptions;
using TouchSocket.Core;
using TouchSocket.Mqtt;
using TouchSocket.Sockets;

namespace CanLink.Ethernet.Transports;

/// <summary>
/// MQTT 客户端传输实现。
/// </summary>
internal sealed class MqttClientTransport : IEthernetTransport
{
    private readonly EthernetTransportConfig _config;
    private MqttTcpClient? _mqttClient;
    private bool _isDisposed;

    /// <summary>
    /// False before the first connect and after a disconnect, because the client field is null
    /// then.
    /// </summary>
    public bool IsConnected => _mqttClient?.Online == true;
    public string TransportInfo => $"MQTT Client → {_config.Host}:{_config.Port} (Sub: {_config.MqttSubscribeTopic}, Pub: {_config.MqttPublishTopic})";

    /// <summary>
    /// The receive callback reads this field each time it runs, so payloads that arrive after a
    /// reconnect go to the new channel.
    /// </summary>
    private ReceiveChannel _receiveChannel = new(4096);

    public MqttClientTransport(EthernetTransportConfig config)
    {
        _config = config;

        // The subscribe topic is required because it is both subscribed and used as the publish
        // fallback; a whitespace-only value is rejected too.
        if (string.IsNullOrWhiteSpace(config.MqttSubscribeTopic))
            throw new ArgumentException("MQTT 模式必须指定 MqttSubscribeTopic", nameof(config));
    }

    public async ValueTask ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A disconnect completes the channel, so every connect starts a fresh one.
        _receiveChannel = new ReceiveChannel(4096);

        // A client left by an earlier connect is released before its field is replaced.
        _mqttClient?.Dispose();
        _mqttClient = new MqttTcpClient();

        try
        {
            var config = new TouchSocketConfig()
                .SetRemoteIPHost($"tcp://{_config.Host}:{_config.Port}")
                .ConfigurePlugins(a =>
                {
                    a.AddMqttReceivedPlugin((client, e) =>
                    {
                        var payload = e.MqttMessage.Payload;
                        // Empty payloads are dropped, so readers never see a zero-length item.
                        if (payload.Length > 0)
                        {
                            // 计算总长度（ReadOnlySequence 可能有多个段）并复制
                            var totalLength = (int)payload.Length;
                            // Segments are flattened into one owned array; for example, segments
                            // of 3 and 5 bytes fill an 8-byte array at offsets 0 and 3.
                            var bytes = new byte[totalLength];
                            var offset = 0;
                            foreach (var segment in payload)
                            {
                                var span = segment.Span;
                                span.CopyTo(bytes.AsSpan(offset));
                                offset += span.Length;
                            }

                            _receiveChannel.Write(bytes);
                        }

                        return EasyTask.CompletedTask;
                    });
                })
                .SetMqttConnectOptions(options =>
                {
                    // With no configured id, the id is "ECAN-E02-" plus 32 hex digits from the
                    // GUID "N" format, so it is new on every connect.
                    options.ClientId = _config.MqttClientId ?? $"ECAN-E02-{Guid.NewGuid():N}";
                    options.Version = MqttProtocolVersion.V311;
                    options.KeepAlive = 60;
                    options.CleanSession = true;

                    // Credentials are sent only when a username is set; a missing password becomes
                    // an empty string.
                    if (!string.IsNullOrEmpty(_config.MqttUsername))
                    {
                        options.UserName = _config.MqttUsername;
                        options.Password = _config.MqttPassword ?? string.Empty;
                    }
                });

            await _mqttClient.SetupAsync(config).ConfigureAwait(false);
            await _mqttClient.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped; any other setup or connect failure becomes a
            // CanConnectionException naming the host and port.
            throw new CanConnectionException($"MQTT 连接代理失败 {_config.Host}:{_config.Port}", ex);
        }

        // 订阅主题
        try
        {
            // QoS AtMostOnce means the broker delivers each message at most once, with no retry.
            var subRequest = new SubscribeRequest(_config.MqttSubscribeTopic!, QosLevel.AtMostOnce);
            var subMessage = new MqttSubscribeMessage(subRequest);
            await _mqttClient.SubscribeAsync(subMessage).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CanConnectionException($"MQTT 订阅主题失败: {_config.MqttSubscribeTopic}", ex);
        }
    }

    public async ValueTask DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Completing the channel first ends every ReadAllAsync loop, even if closing the client
        // then fails.
        _receiveChannel.Complete();

        if (_mqttClient is { Online: true })
        {
            try
            {
                // Close errors are swallowed, so the client is still disposed and cleared.
                await _mqttClient.CloseAsync("正常断开").ConfigureAwait(false);
            }
            catch { }
        }

        _mqttClient?.Dispose();
        // Null makes IsConnected false and makes SendAsync throw until ConnectAsync runs again.
        _mqttClient = null;
    }

    public async ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        if (_mqttClient is not { Online: true })
            throw new CanConnectionException("MQTT 客户端未连接");

        // With no publish topic, data goes back out on the subscribed topic.
        var publishTopic = _config.MqttPublishTopic ?? _config.MqttSubscribeTopic;
        // Retain is false; ToArray copies the data, so the caller may reuse its buffer after the
        // call.
        var message = new MqttPublishMessage(publishTopic, false, QosLevel.AtMostOnce, data.ToArray());

        try
        {
            await _mqttClient.PublishAsync(message).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CanConnectionException("MQTT 发布消息失败", ex);
        }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // This enumerates the channel that is present when enumeration starts; after a reconnect,
        // a new call is needed to read the new channel.
        await foreach (var data in _receiveChannel.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            yield return data;
    }

    public async ValueTask DisposeAsync()
    {
        // The flag makes repeated disposal a no-op.
        if (_isDisposed)
            return;

        _isDisposed = true;
        await DisconnectAsync().ConfigureAwait(false);
    }
}

// Stand-in for TouchSocket (not served here): only the members CanLink.Ethernet calls.
using TouchSocket.Mqtt;
using TouchSocket.Sockets;

namespace TouchSocket.Core;

/// <summary>
/// 组件配置：远程、监听与绑定地址，插件和 MQTT 连接选项。
/// </summary>
public sealed class TouchSocketConfig
{
    internal IPHost? RemoteIPHost { get; private set; }

    internal IPHost? ListenIPHost { get; private set; }

    internal IPHost? BindIPHost { get; private set; }

    internal PluginManager Plugins { get; } = new();

    internal Action<MqttConnectOptions>? ConfigureMqttConnectOptions { get; private set; }

    /// <summary>设置远程地址，如 "tcp://127.0.0.1:8881"。</summary>
    public TouchSocketConfig SetRemoteIPHost(string host) => SetRemoteIPHost(new IPHost(host));

    /// <summary>设置远程地址。</summary>
    public TouchSocketConfig SetRemoteIPHost(IPHost host)
    {
        RemoteIPHost = host;
        return this;
    }

    /// <summary>设置服务端监听地址。</summary>
    public TouchSocketConfig SetListenIPHosts(IPHost host)
    {
        ListenIPHost = host;
        return this;
    }

    /// <summary>设置本地绑定地址。</summary>
    public TouchSocketConfig SetBindIPHost(IPHost host)
    {
        BindIPHost = host;
        return this;
    }

    /// <summary>注册插件。</summary>
    public TouchSocketConfig ConfigurePlugins(Action<PluginManager> configure)
    {
        configure(Plugins);
        return this;
    }

    /// <summary>设置 MQTT 连接选项。</summary>
    public TouchSocketConfig SetMqttConnectOptions(Action<MqttConnectOptions> configure)
    {
        ConfigureMqttConnectOptions = configure;
        return this;
    }
}

/// <summary>
/// 插件集合，保存各插件的处理委托。
/// </summary>
public sealed class PluginManager
{
    internal List<Delegate> Handlers { get; } = [];
}

/// <summary>
/// 已完成任务的快捷入口。
/// </summary>
public static class EasyTask
{
    /// <summary>已完成的任务。</summary>
    public static Task CompletedTask => Task.CompletedTask;
}

/*
 * Checks that the E02 device carries CAN frames over its TCP server, UDP client, UDP server and
 * MQTT client transports. Each test sets up a loopback peer for the far end, using plain sockets
 * or an in-process MQTT broker, and then connects the device. It pushes one record in and checks
 * the decoded frame on channel 0. It then sends Frame and compares the bytes the peer receives
 * with FrameRecord. Frames builds and describes the records, and FreeTcpPort supplies loopback
 * ports.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using CanLink.Core;
using CanLink.Core.Exceptions;
using CanLink.Ethernet;
using CanLink.Ethernet.Transports;
using MQTTnet;
using MQTTnet.Server;

namespace CanLink.Ethernet.Tests;

public sealed class OtherModeTests
{
    /// <summary>
    /// AutoStart lets channel 0 send and receive right after ConnectAsync without a StartAsync
    /// call. An unstarted channel throws CanChannelException instead.
    /// </summary>
    private static readonly CanChannelConfig Config = new() { AutoStart = true };
    private static readonly CanFrame Frame = new(0x18FF50E5, new byte[] { 1, 2, 3 }, true, false, false);
    /// <summary>
    /// The expected 13 bytes for Frame are 83 (the 0x80 extended flag plus length 3), the four id
    /// bytes, and then the three data bytes padded with zeros to eight.
    /// </summary>
    private const string FrameRecord = "8318FF50E50102030000000000";

    [Fact]
    public async Task TcpServerModeCarriesFramesBothWays()
    {
        var port = FreeTcpPort();
        // A cancelled token makes ConnectAsync on a fresh server transport end with
        // OperationCanceledException instead of waiting for a peer.
        await Assert.ThrowsAsync<OperationCanceledException>(() =>
            EthernetTransportFactory.CreateTcpServer("127.0.0.1", port).ConnectAsync(new CancellationToken(true)).AsTask());
        await using var device = new EbyteE02CanDevice(EthernetTransportFactory.CreateTcpServer("127.0.0.1", port), Config);
        // The connect task is started without awaiting because the test expects server mode to
        // wait for a peer. The client then connects, and the task is awaited with a 5 s bound.
        var connecting = device.ConnectAsync();
        using var peer = new TcpClient();
        await peer.ConnectAsync(IPAddress.Loopback, port);
        await connecting.AsTask().WaitAsync(TimeSpan.FromSeconds(5));

        // Frames.Record(7) is a standard one-byte frame, which decodes to the text 00000007 SD 07.
        await peer.GetStream().WriteAsync(Convert.FromHexString(Frames.Record(7)));
        Assert.Equal("00000007 SD 07", Frames.Describe((await Frames.ReceiveAsync(device.Channels[0], 1))[0]));

        await device.Channels[0].SendAsync(Frame);
        var record = new byte[13];
        // ReadExactlyAsync waits for all 13 bytes, so a record that arrives in pieces still
        // compares as a whole.
        await peer.GetStream().ReadExactlyAsync(record).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(FrameRecord, Convert.ToHexString(record));
    }

    [Fact]
    public async Task UdpClientModeCarriesFramesBothWays()
    {
        // Binding to port 0 lets the OS pick a free loopback port, and the device is then pointed
        // at that port as its UDP target.
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)peer.Client.LocalEndPoint!).Port;
        await using var device = new EbyteE02CanDevice(
            new EthernetTransportConfig { Mode = EthernetTransportMode.UdpClient, Host = "127.0.0.1", Port = port }, Config);
        await device.ConnectAsync();

        await device.Channels[0].SendAsync(Frame);
        // The datagram's RemoteEndPoint is the device's own socket, and it is used below as the
        // reply address.
        var datagram = await peer.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(FrameRecord, Convert.ToHexString(datagram.Buffer));

        await peer.SendAsync(Convert.FromHexString(Frames.Record(7)), datagram.RemoteEndPoint);
        Assert.Equal("00000007 SD 07", Frames.Describe((await Frames.ReceiveAsync(device.Channels[0], 1))[0]));
    }

    [Fact]
    public async Task UdpServerModeAnswersTheLastSender()
    {
        int port;
        // The probe only discovers a free UDP port and is closed before the device binds that port
        // as a server.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        await using var device = new EbyteE02CanDevice(
            new EthernetTransportConfig { Mode = EthernetTransportMode.UdpServer, Host = "127.0.0.1", Port = port }, Config);
        await device.ConnectAsync();
        // No datagram has arrived yet, so the server has no sender to answer and the send fails
        // with CanSendException.
        await Assert.ThrowsAsync<CanSendException>(() => device.Channels[0].SendAsync(Frame).AsTask());
        var taken = EthernetTransportFactory.CreateUdpServer("127.0.0.1", port);
        // The device already holds the port, so a second server on it fails to connect and stays
        // disconnected.
        await Assert.ThrowsAsync<CanConnectionException>(() => taken.ConnectAsync().AsTask());
        Assert.False(taken.IsConnected);

        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await peer.SendAsync(Convert.FromHexString(Frames.Record(7)), new IPEndPoint(IPAddress.Loopback, port));
        Assert.Equal("00000007 SD 07", Frames.Describe((await Frames.ReceiveAsync(device.Channels[0], 1))[0]));

        // The reply goes to the peer that sent the last datagram, which is why this peer receives
        // it.
        await device.Channels[0].SendAsync(Frame);
        var datagram = await peer.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(FrameRecord, Convert.ToHexString(datagram.Buffer));
    }

    [Fact]
    public async Task MqttClientModeCarriesFramesThroughABroker()
    {
        var port = FreeTcpPort();
        // A blank topic is refused when the transport is created, before any broker exists.
        Assert.Throws<ArgumentException>(() => EthernetTransportFactory.CreateMqttClient("127.0.0.1", port, " "));

        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        var factory = new MqttClientFactory();
        using var peer = factory.CreateMqttClient();
        // RunContinuationsAsynchronously keeps the test's await from resuming inside the client's
        // message handler. TrySetResult ignores any later messages instead of throwing.
        var published = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        peer.ApplicationMessageReceivedAsync += e =>
        {
            published.TrySetResult(e.ApplicationMessage.Topic + " " + Convert.ToHexString(e.ApplicationMessage.Payload.ToArray()));
            return Task.CompletedTask;
        };
        await peer.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        // The peer subscribes before the device connects, so it is already listening when the
        // device publishes its frame.
        await peer.SubscribeAsync(factory.CreateSubscribeOptionsBuilder().WithTopicFilter("e02/down").Build());

        await using var device = new EbyteE02CanDevice(
            EthernetTransportFactory.CreateMqttClient("127.0.0.1", port, "e02/up", "e02/down"), Config);
        await device.ConnectAsync();

        await peer.PublishBinaryAsync("e02/up", Convert.FromHexString(Frames.Record(7)));
        Assert.Equal("00000007 SD 07", Frames.Describe((await Frames.ReceiveAsync(device.Channels[0], 1))[0]));

        await device.Channels[0].SendAsync(Frame);
        Assert.Equal("e02/down " + FrameRecord, await published.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await broker.StopAsync();
    }

    /// <summary>
    /// Returns a port that the OS assigned to a loopback listener. The listener is disposed on
    /// return, which frees the port for the test to bind.
    /// </summary>
    private static int FreeTcpPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

using System.Net;
using System.Net.Sockets;
using CanLink.Core;
using CanLink.Ethernet;

namespace CanLink.Ethernet.Tests;

/// <summary>
/// Plays the ECAN-E02 in TCP client mode: a listener on 127.0.0.1 that the device connects to.
/// </summary>
internal sealed class TcpDeviceHarness : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private TcpClient? _peer;

    private TcpDeviceHarness(CanChannelConfig config)
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Device = new EbyteE02CanDevice("127.0.0.1", Port, config);
    }

    public int Port { get; }

    public EbyteE02CanDevice Device { get; }

    public ICanChannel Channel => Device.Channels[0];

    public NetworkStream Stream => _peer!.GetStream();

    public static async Task<TcpDeviceHarness> StartAsync(CanChannelConfig? config = null)
    {
        var harness = new TcpDeviceHarness(config ?? new CanChannelConfig { AutoStart = true });
        await harness.ConnectAsync();
        return harness;
    }

    /// <summary>Connects the device and accepts its connection.</summary>
    public async Task ConnectAsync()
    {
        var accept = _listener.AcceptTcpClientAsync();
        await Device.ConnectAsync();
        _peer?.Dispose();
        _peer = await accept.WaitAsync(TimeSpan.FromSeconds(5));
    }

    public async Task WriteAsync(string hex) => await Stream.WriteAsync(Convert.FromHexString(hex));

    public async Task<string> ReadRecordAsync()
    {
        var record = new byte[13];
        await Stream.ReadExactlyAsync(record).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        return Convert.ToHexString(record);
    }

    public async ValueTask DisposeAsync()
    {
        await Device.DisposeAsync();
        _peer?.Dispose();
        _listener.Dispose();
    }
}

internal static class Frames
{
    /// <summary>Polls the channel until <paramref name="count"/> frames came out, or fails after 5 s.</summary>
    public static async Task<List<CanFrame>> ReceiveAsync(ICanChannel channel, int count)
    {
        var frames = new List<CanFrame>();
        var buffer = new CanFrame[16];
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (frames.Count < count)
        {
            Assert.True(DateTime.UtcNow < deadline, $"received {frames.Count} of {count} frames");
            var read = channel.Receive(buffer);
            frames.AddRange(buffer.AsSpan(0, read).ToArray());
            await Task.Delay(10);
        }

        return frames;
    }

    /// <summary>Waits a moment for late frames and returns how many came out.</summary>
    public static async Task<int> CountLateAsync(ICanChannel channel)
    {
        await Task.Delay(300);
        return channel.Receive(new CanFrame[16]);
    }

    /// <summary>The record of a standard data frame with one byte, the low byte of its id.</summary>
    public static string Record(int id) => $"01{id:X8}{id:X2}00000000000000";

    public static string Describe(CanFrame frame) =>
        $"{frame.Id:X8} {(frame.IsExtended ? "E" : "S")}{(frame.IsRemote ? "R" : "D")} {Convert.ToHexString(frame.Data.Span)}";
}

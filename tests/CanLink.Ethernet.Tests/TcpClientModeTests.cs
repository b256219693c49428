/*
 * Exercises the E02 device in TCP client mode against TcpDeviceHarness, which listens on loopback
 * and accepts the device's connection. Tests cover the 13-byte record encoding for extended,
 * standard and remote frames. They also cover reassembly of records split across writes or joined
 * in one write, and skipping a record with a bad length. Further tests check reconnecting,
 * constructor argument checks, refused sends, the receive buffer's overflow and clear behaviour,
 * and use after dispose. Received frames are polled with Frames.ReceiveAsync and compared as
 * Frames.Describe text.
 */
using CanLink.Core;
using CanLink.Core.Exceptions;
using CanLink.Ethernet;
using CanLink.Ethernet.Transports;

namespace CanLink.Ethernet.Tests;

public sealed class TcpClientModeTests
{
    [Fact]
    public async Task SendsRecordsReceivesSplitRecordsAndReportsInfo()
    {
        await using var harness = await TcpDeviceHarness.StartAsync();

        await harness.Channel.SendAsync(new CanFrame(0x18FF50E5, new byte[] { 1, 2, 3 }, true, false, false));
        // The record starts with 83, which is the 0x80 extended flag plus length 3. Then come the
        // id bytes 18FF50E5 in order and eight data bytes padded with zeros.
        Assert.Equal("8318FF50E50102030000000000", await harness.ReadRecordAsync());

        // These are two records. The first is standard with first byte 02 (length 2). The second
        // is extended remote, with C8 made of 0x80 extended, 0x40 remote and length 8.
        const string records = "0200000123AABB000000000000" + "C81FFFFFFF0102030405060708";
        // The first 40 hex digits are 20 bytes, one whole record plus 7 bytes of the next. The
        // device must therefore keep the partial record until the rest arrives, and the 50 ms
        // pause lets the first part reach it alone.
        await harness.WriteAsync(records[..40]);
        await Task.Delay(50);
        await harness.WriteAsync(records[40..]);
        var frames = await Frames.ReceiveAsync(harness.Channel, 2);
        Assert.Equal(["00000123 SD AABB", "1FFFFFFF ER 0102030405060708"], frames.Select(Frames.Describe));

        var info = await harness.Device.GetDeviceInfoAsync();
        // The serial number field reports the transport mode and its endpoint, and the device
        // exposes one channel.
        Assert.Equal(("ECAN-E02", $"TCP Client → 127.0.0.1:{harness.Port}", 1u), (info.DeviceName, info.SerialNumber, info.ChannelCount));
    }

    [Fact]
    public async Task ReceivesAgainAfterDisconnectAndReconnect()
    {
        await using var harness = await TcpDeviceHarness.StartAsync();
        await harness.WriteAsync(Frames.Record(1));
        await Frames.ReceiveAsync(harness.Channel, 1);

        // After DisconnectAsync, the harness accepts a fresh connection. Frames from the new
        // socket must still reach the same channel object.
        await harness.Device.DisconnectAsync();
        Assert.False(harness.Device.IsConnected);
        await harness.ConnectAsync();

        await harness.WriteAsync(Frames.Record(2));
        var frames = await Frames.ReceiveAsync(harness.Channel, 1);
        Assert.Equal("00000002 SD 02", Frames.Describe(frames[0]));
    }

    [Fact]
    public void ConstructorRefusesMissingOrRepeatedChannelConfigs()
    {
        Assert.Throws<ArgumentNullException>(() => new EbyteE02CanDevice((IEthernetTransport)null!, new CanChannelConfig()));
        // Passing no channel config is refused.
        Assert.Throws<ArgumentException>(() => new EbyteE02CanDevice("127.0.0.1", 1));
        // Two configs are refused even with distinct indices, and a repeated index is refused too.
        Assert.Throws<ArgumentException>(() => new EbyteE02CanDevice("127.0.0.1", 1, new CanChannelConfig { Index = 0 }, new CanChannelConfig { Index = 1 }));
        Assert.Throws<ArgumentException>(() => new EbyteE02CanDevice("127.0.0.1", 1, new CanChannelConfig(), new CanChannelConfig()));
    }

    [Fact]
    public async Task EncodesStandardAndRemoteFrames()
    {
        await using var harness = await TcpDeviceHarness.StartAsync();

        await harness.Channel.SendAsync(new CanFrame(0x123, new byte[] { 0x11, 0x22 }, false, false, false));
        await harness.Channel.SendAsync(new CanFrame(0x7FF, ReadOnlyMemory<byte>.Empty, false, true, false));

        // A standard id still fills four bytes, so 0x123 is written as 00000123 after the length
        // byte 02. The remote frame's 40 is the 0x40 flag with length 0.
        Assert.Equal("02000001231122000000000000", await harness.ReadRecordAsync());
        Assert.Equal("40000007FF0000000000000000", await harness.ReadRecordAsync());
    }

    [Fact]
    public async Task RefusesCanFdOversizedDataAndUnstartedChannel()
    {
        await using var harness = await TcpDeviceHarness.StartAsync(new CanChannelConfig { AutoStart = false });
        var channel = harness.Channel;

        // With AutoStart off, the channel refuses both send and receive until StartAsync is
        // called.
        await Assert.ThrowsAsync<CanChannelException>(() => channel.SendAsync(new CanFrame(1, new byte[1], false, false, false)).AsTask());
        Assert.Throws<CanChannelException>(() => channel.Receive(new CanFrame[1]));
        await channel.StartAsync();

        // The last CanFrame flag marks a CAN FD frame, which this device refuses with
        // CanSendException.
        await Assert.ThrowsAsync<CanSendException>(() => channel.SendAsync(new CanFrame(1, new byte[1], false, false, true)).AsTask());
        // Nine data bytes exceed the classic CAN limit of eight.
        await Assert.ThrowsAsync<InvalidOperationException>(() => channel.SendAsync(new CanFrame(1, new byte[9], false, false, false)).AsTask());
        await Assert.ThrowsAsync<NotSupportedException>(() => channel.UpdateBaudRateAsync(CanBaudRate.R500k).AsTask());

        await channel.SendAsync(new CanFrame(2, new byte[] { 0x55 }, false, false, false));
        // Reading this record first shows that the refused sends wrote nothing to the stream.
        Assert.Equal("01000000025500000000000000", await harness.ReadRecordAsync());
    }

    [Fact]
    public async Task ReceivesJoinedRecordsAndSkipsBadLength()
    {
        await using var harness = await TcpDeviceHarness.StartAsync();

        await harness.WriteAsync(Frames.Record(1) + Frames.Record(2) + Frames.Record(3));
        Assert.Equal(["00000001 SD 01", "00000002 SD 02", "00000003 SD 03"],
            (await Frames.ReceiveAsync(harness.Channel, 3)).Select(Frames.Describe));

        // The middle record declares length 9, which is above eight, so it is skipped while its
        // neighbours still decode. CountLateAsync then confirms that it does not appear later.
        await harness.WriteAsync(Frames.Record(4) + "09000000050000000000000000" + Frames.Record(6));
        Assert.Equal(["00000004 SD 04", "00000006 SD 06"], (await Frames.ReceiveAsync(harness.Channel, 2)).Select(Frames.Describe));
        Assert.Equal(0, await Frames.CountLateAsync(harness.Channel));
    }

    [Fact]
    public async Task FullBufferDropsOldestAndClearDropsQueued()
    {
        await using var harness = await TcpDeviceHarness.StartAsync(new CanChannelConfig { AutoStart = true, ReceiveBufferCapacity = 2 });

        // The capacity is 2 and three frames arrive during the 300 ms pause. Frame 1 is dropped as
        // the oldest, and frames 2 and 3 remain.
        await harness.WriteAsync(Frames.Record(1) + Frames.Record(2) + Frames.Record(3));
        await Task.Delay(300);
        Assert.Equal(["00000002 SD 02", "00000003 SD 03"], (await Frames.ReceiveAsync(harness.Channel, 2)).Select(Frames.Describe));

        await harness.WriteAsync(Frames.Record(4));
        await Task.Delay(300);
        // Frame 4 has been queued by now, and ClearBufferAsync discards it, so nothing is received
        // afterwards.
        await harness.Channel.ClearBufferAsync();
        Assert.Equal(0, await Frames.CountLateAsync(harness.Channel));
    }

    [Fact]
    public async Task ConnectAfterDisposeThrows()
    {
        var harness = await TcpDeviceHarness.StartAsync();
        await harness.DisposeAsync();

        // Disposing the harness also disposes the device, after which ConnectAsync throws
        // ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => harness.Device.ConnectAsync().AsTask());
    }
}

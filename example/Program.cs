// Sends two frames to an ECAN-E02 and prints what comes back for two seconds.
// Arguments: [mode] [host] [port] [subscribe topic] [publish topic]; defaults TcpClient 127.0.0.1 8881.
using CanLink.Core;
using CanLink.Ethernet;
using CanLink.Ethernet.Transports;

try
{
    var config = new EthernetTransportConfig
    {
        Mode = args.Length > 0 ? Enum.Parse<EthernetTransportMode>(args[0], ignoreCase: true) : EthernetTransportMode.TcpClient,
        Host = args.Length > 1 ? args[1] : "127.0.0.1",
        Port = args.Length > 2 ? int.Parse(args[2]) : 8881,
        MqttSubscribeTopic = args.Length > 3 ? args[3] : null,
        MqttPublishTopic = args.Length > 4 ? args[4] : null,
    };

    await using var device = new EbyteE02CanDevice(config, new CanChannelConfig { AutoStart = true });
    await device.ConnectAsync();
    var info = await device.GetDeviceInfoAsync();
    Console.WriteLine($"{info.DeviceName}: {info.SerialNumber}, {info.ChannelCount} channel");

    // Channels gets its entries only through the connect above, so this index must come after
    // ConnectAsync.
    var channel = device.Channels[0];
    // 0x18FF50E5 needs more than 11 bits, so the second frame is marked extended (29-bit), while
    // 0x123 fits a standard ID.
    CanFrame[] frames =
    [
        new(0x123, new byte[] { 0x11, 0x22 }, false, false, false),
        new(0x18FF50E5, new byte[] { 0x01, 0x02, 0x03 }, true, false, false),
    ];
    foreach (var frame in frames)
    {
        await channel.SendAsync(frame);
        Print("sent", frame);
    }

    var buffer = new CanFrame[16];
    var until = DateTime.UtcNow.AddSeconds(2);
    // Receive does not wait and returns 0 when nothing is there, so this loop polls every 50 ms,
    // at most 16 frames a pass, until two seconds have passed.
    while (DateTime.UtcNow < until)
    {
        var count = channel.Receive(buffer);
        for (var i = 0; i < count; i++)
        {
            Print("received", buffer[i]);
        }

        await Task.Delay(50);
    }

    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// Convert.ToHexString writes uppercase hex with no separators, so the first frame prints as "sent
// 0x123 standard data 1122".
static void Print(string what, CanFrame frame) =>
    Console.WriteLine($"{what} 0x{frame.Id:X} {(frame.IsExtended ? "extended" : "standard")} {(frame.IsRemote ? "remote" : "data")} {Convert.ToHexString(frame.Data.Span)}");

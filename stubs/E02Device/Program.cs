// Plain stand-in for the ECAN-E02 device, which is not at hand here: it listens on TCP at
// 127.0.0.1 (port from the first argument, default 8881) and writes back every byte it receives,
// so each 13-byte record comes back as if echoed on the CAN bus.
using System.Net;
using System.Net.Sockets;

var port = args.Length > 0 ? int.Parse(args[0]) : 8881;
using var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"ECAN-E02 stand-in echoing on 127.0.0.1:{port}");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                await stream.CopyToAsync(stream);
            }
            catch (IOException)
            {
            }
        }
    });
}

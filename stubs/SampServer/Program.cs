// Stand-in SA-MP server, started by hand:
//   dotnet run --project stubs/SampServer -- <port> [hostname] [max players] [player ...]
// It listens on 127.0.0.1 until it is stopped; the players it lists have score and ping 0.
using System;
using System.Linq;
using System.Threading;
using SampServer;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.WriteLine("Usage: SampServer <port> [hostname] [max players] [player ...]");
    return 1;
}

using var server = new SampServerStub(
    port,
    args.Length > 1 ? args[1] : "SA-MP stand-in",
    args.Length > 2 ? ushort.Parse(args[2]) : (ushort)50,
    args.Skip(3).Select(name => new SampPlayer(name, 0, 0)));
Console.WriteLine($"SA-MP stand-in on 127.0.0.1:{server.Port}");
Thread.Sleep(Timeout.Infinite);
return 0;

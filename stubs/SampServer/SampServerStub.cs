// Stand-in for an SA-MP game server, which is not rebuilt here: it answers the query opcodes 'i'
// (server info) and 'd' (detailed players) on a loopback UDP port from its own state, echoing
// the 11-byte request header. Nothing of the game itself is simulated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SampServer
{
    public record SampPlayer(string Name, int Score, int Ping);

    public sealed class SampServerStub : IDisposable
    {
        private static readonly Encoding TextEncoding = GetTextEncoding();
        private readonly UdpClient _socket;
        private readonly CancellationTokenSource _stop = new();

        public string HostName { get; set; }
        public string GameMode { get; set; } = "";
        public string Language { get; set; } = "";
        public ushort MaxPlayers { get; set; }
        public bool Password { get; set; }
        public List<SampPlayer> Players { get; }

        /// <summary>
        /// Port 0 takes a free port; Port tells which one.
        /// </summary>
        public SampServerStub(int port, string hostName, ushort maxPlayers, IEnumerable<SampPlayer> players)
        {
            HostName = hostName;
            MaxPlayers = maxPlayers;
            Players = new List<SampPlayer>(players);
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            _ = ServeAsync();
        }

        public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

        private async Task ServeAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    var request = await _socket.ReceiveAsync(_stop.Token);
                    var reply = Answer(request.Buffer);
                    if (reply != null)
                        await _socket.SendAsync(reply, request.RemoteEndPoint, _stop.Token);
                }
                catch (SocketException)
                {
                    // A client that went away; keep serving the others.
                }
                catch when (_stop.IsCancellationRequested)
                {
                }
            }
        }

        /// <summary>
        /// Null for anything that is not a query this server knows, which then goes unanswered.
        /// </summary>
        private byte[]? Answer(byte[] request)
        {
            if (request.Length < 11 || Encoding.ASCII.GetString(request, 0, 4) != "SAMP")
                return null;

            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(request, 0, 11);
            switch ((char)request[10])
            {
                case 'i':
                    writer.Write((byte)(Password ? 1 : 0));
                    writer.Write((ushort)Players.Count);
                    writer.Write(MaxPlayers);
                    foreach (var text in new[] { HostName, GameMode, Language })
                    {
                        var bytes = TextEncoding.GetBytes(text);
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                    break;
                case 'd':
                    writer.Write((ushort)Players.Count);
                    for (int id = 0; id < Players.Count; id++)
                    {
                        var name = TextEncoding.GetBytes(Players[id].Name);
                        writer.Write((byte)id);
                        writer.Write((byte)name.Length);
                        writer.Write(name);
                        writer.Write(Players[id].Score);
                        writer.Write(Players[id].Ping);
                    }
                    break;
                default:
                    return null;
            }
            writer.Flush();
            return stream.ToArray();
        }

        private static Encoding GetTextEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251);
        }

        public void Dispose()
        {
            _stop.Cancel();
            _socket.Dispose();
        }
    }
}

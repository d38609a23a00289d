using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SampQueryApi
{
    /// <summary>
    /// Client of the SA-MP query protocol over UDP. A request is "SAMP", the server's four IPv4
    /// bytes, the port (little-endian) and one opcode; the reply repeats those 11 bytes before
    /// its data. A server that does not answer within the receive timeout ends in a
    /// SocketException.
    /// </summary>
    internal class SampQuery
    {
        private const int ReceiveTimeoutMs = 2000;
        // Text is single-byte; Russian servers send Windows-1251.
        private static readonly Encoding TextEncoding = GetTextEncoding();

        private readonly IPEndPoint _endPoint;

        public SampQuery(string host, ushort port)
        {
            _endPoint = new IPEndPoint(IPAddress.Parse(host), port);
        }

        /// <summary>
        /// ServerPing is the round trip of this request in milliseconds.
        /// </summary>
        public SampServerInfoData GetServerInfo()
        {
            var watch = Stopwatch.StartNew();
            using var reader = Query('i');
            int ping = (int)watch.ElapsedMilliseconds;
            // Initializers run in the order written, which is the order of the reply.
            return new SampServerInfoData
            {
                Password = reader.ReadByte() != 0,
                Players = reader.ReadUInt16(),
                MaxPlayers = reader.ReadUInt16(),
                HostName = ReadText(reader, reader.ReadInt32()),
                GameMode = ReadText(reader, reader.ReadInt32()),
                Language = ReadText(reader, reader.ReadInt32()),
                ServerPing = ping
            };
        }

        public List<SampServerPlayerData> GetServerPlayers()
        {
            using var reader = Query('d');
            var players = new List<SampServerPlayerData>();
            for (int count = reader.ReadUInt16(); count > 0; count--)
            {
                players.Add(new SampServerPlayerData
                {
                    PlayerId = reader.ReadByte(),
                    PlayerName = ReadText(reader, reader.ReadByte()),
                    PlayerScore = reader.ReadInt32(),
                    PlayerPing = reader.ReadInt32()
                });
            }
            return players;
        }

        /// <summary>
        /// Sends one request and returns a reader placed after the 11-byte header of the reply.
        /// </summary>
        private BinaryReader Query(char opcode)
        {
            var request = new byte[11];
            Encoding.ASCII.GetBytes("SAMP", 0, 4, request, 0);
            _endPoint.Address.GetAddressBytes().CopyTo(request, 4);
            BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(8), (ushort)_endPoint.Port);
            request[10] = (byte)opcode;

            using var client = new UdpClient(_endPoint.AddressFamily);
            client.Client.ReceiveTimeout = ReceiveTimeoutMs;
            client.Connect(_endPoint);
            client.Send(request, request.Length);
            IPEndPoint? remote = null;
            var reader = new BinaryReader(new MemoryStream(client.Receive(ref remote)));
            reader.ReadBytes(request.Length);
            return reader;
        }

        private static string ReadText(BinaryReader reader, int length)
        {
            return TextEncoding.GetString(reader.ReadBytes(length));
        }

        private static Encoding GetTextEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251);
        }
    }
}

/*
 * Checks SampQuery against a SampServerStub on a loopback UDP port. It covers the info and player
 * replies, including Cyrillic text that must survive Windows-1251 in both directions, and the
 * SocketException when nothing answers.
 */
using System.Net;
using System.Net.Sockets;
using SampQueryApi;
using SampServer;
using Xunit;

public class SampQueryTests
{
    /// <summary>
    /// Port 0 lets the server take a free port, which is read back from server.Port.
    /// </summary>
    private static SampServerStub StartServer() => new SampServerStub(0, "Тестовый сервер", 100,
        new[] { new SampPlayer("Ivan_Petrov", 12, 35), new SampPlayer("Пётр", -3, 180) })
    {
        GameMode = "RP",
        Language = "Русский"
    };

    [Fact]
    public void GetServerInfo_ReadsCountsAndTextsOfTheServer()
    {
        using var server = StartServer();

        var info = new SampQuery("127.0.0.1", (ushort)server.Port).GetServerInfo();

        Assert.Equal(2, info.Players);
        Assert.Equal(100, info.MaxPlayers);
        Assert.False(info.Password);
        Assert.Equal("Тестовый сервер", info.HostName);
        Assert.Equal("RP", info.GameMode);
        Assert.Equal("Русский", info.Language);
    }

    [Fact]
    public void GetServerPlayers_ReadsEveryPlayerRow()
    {
        using var server = StartServer();

        var players = new SampQuery("127.0.0.1", (ushort)server.Port).GetServerPlayers();

        Assert.Equal(2, players.Count);
        Assert.Equal((0, "Ivan_Petrov", 12, 35), (players[0].PlayerId, players[0].PlayerName, players[0].PlayerScore, players[0].PlayerPing));
        // Player ids are list positions, and the negative score shows the value is read as signed.
        Assert.Equal((1, "Пётр", -3, 180), (players[1].PlayerId, players[1].PlayerName, players[1].PlayerScore, players[1].PlayerPing));
    }

    [Fact]
    public void GetServerInfo_WithNobodyAnswering_EndsInSocketException()
    {
        int port;
        // The port is bound and released at once, so nothing answers on it.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;

        Assert.Throws<SocketException>(() => new SampQuery("127.0.0.1", (ushort)port).GetServerInfo());
    }
}

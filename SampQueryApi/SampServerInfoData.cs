/*
 * Plain property bag for server information: host name, game mode, language, current and maximum
 * player counts, a password flag and a ping value.
 */
namespace SampQueryApi
{
    internal class SampServerInfoData
    {
        public string? HostName { get; set; }
        public string? GameMode { get; set; }
        public string? Language { get; set; }
        public ushort Players { get; set; }
        public ushort MaxPlayers { get; set; }
        public bool Password { get; set; }
        public int ServerPing { get; set; }
    }
}

/*
 * Plain property bag for one player entry: a byte id, name, score and ping.
 */
namespace SampQueryApi
{
    public class SampServerPlayerData
    {
        public byte PlayerId { get; set; }
        public string? PlayerName { get; set; }
        public int PlayerScore { get; set; }
        public int PlayerPing { get; set; }
    }
}

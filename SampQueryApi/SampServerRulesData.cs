/*
 * Plain property bag for server rule values; the System import is for Uri and DateTime, and
 * Gravity starts at 0.008 unless assigned.
 */
using System;

namespace SampQueryApi
{
    internal class SampServerRulesData
    {
        public bool Lagcomp { get; set; }
        public string? MapName { get; set; }
        public string? Version { get; set; }
        public string? SAMPCAC_Version { get; set; }
        public sbyte Weather { get; set; }
        public Uri? Weburl { get; set; }
        public decimal Gravity { get; set; } = 0.008000M;
        public DateTime WorldTime { get; set; }
    }
}

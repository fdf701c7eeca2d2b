using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation
{
    /// <summary>The game's fixed rates and coordinate scales.</summary>
    public static class SimConstants
    {
        /// <summary>Simulation ticks per second.</summary>
        public const int TicksPerSecond = 60;

        /// <summary>Integer subunits per tile edge.</summary>
        public const long SubunitsPerTile = 10000L;

        /// <summary>A checksum is computed every this many ticks (5 s at 60 Hz).</summary>
        public const int ChecksumIntervalTicks = 300;
    }
}

namespace FenraTix.Simulation.World
{
    /// <summary>The ground a tile was generated as. The value persists inside world snapshots —
    /// never renumber/retype; add new values at the end.</summary>
    public enum Biome : byte
    {
        /// <summary>
        /// Byte-backed, so a snapshot stores one byte per tile; at most 256 biomes are possible.
        /// </summary>
        Meadow = 0,
        Forest = 1,
        Dry = 2,
        Highland = 3,
        Wetland = 4,
    }
}

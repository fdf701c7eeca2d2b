using System.Collections.Generic;

namespace FenraTix.Simulation.World;

/// <summary>
/// A generated <see cref="Size"/> x <see cref="Size"/> block of map.
/// </summary>
internal sealed class MapChunk
{
    /// <summary>Cells per side of a chunk.</summary>
    public const int Size = 64;

    /// <summary>
    /// Cells per side of a store region; four regions make a chunk.
    /// </summary>
    public const int RegionSize = 32;

    public MapChunk(int chunkX, int chunkZ)
    {
        ChunkX = chunkX;
        ChunkZ = chunkZ;
    }

    public int ChunkX { get; }

    public int ChunkZ { get; }

    /// <summary>Corner heights, <see cref="Size"/> + 1 per row.</summary>
    public long[] Heights { get; } = new long[(Size + 1) * (Size + 1)];

    /// <summary>Depot id of each cell.</summary>
    public int[] DepotIds { get; } = new int[Size * Size];

    public bool[] Water { get; } = new bool[Size * Size];

    public bool[] River { get; } = new bool[Size * Size];

    /// <summary>Water rise of each cell.</summary>
    public long[] WaterRise { get; } = new long[Size * Size];

    /// <summary>
    /// The biome of each cell.
    /// </summary>
    public Biome[] Biomes { get; } = new Biome[Size * Size];

    /// <summary>
    /// The chunk's deposits by <see cref="Depot.Id"/>.
    /// </summary>
    public Dictionary<int, Depot> Depots { get; } = new Dictionary<int, Depot>();

    /// <summary>
    /// The chunk's depots in the order they were added.
    /// </summary>
    public List<Depot> DepotList { get; } = new List<Depot>();

    /// <summary>
    /// Origins may be negative. Chunk -1 starts at cell -64.
    /// </summary>
    public int OriginX => ChunkX * Size;
    public int OriginZ => ChunkZ * Size;

    /// <summary>
    /// Height by the map-relative position; the caller keeps x and z inside
    /// the chunk.
    /// </summary>
    public long Height(int x, int z) => Heights[(z - OriginZ) * (Size + 1) + (x - OriginX)];

    /// <summary>
    /// x and z are map positions and must lie inside this chunk, or the index runs outside the
    /// arrays. In chunk (2, 1), cell (130, 64) is index 2.
    /// </summary>
    public int CellIndex(int x, int z) => (z - OriginZ) * Size + (x - OriginX);
}

using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.World;

/// <summary>
/// The ground (GDD 6.1). <see cref="HalfSize"/> is the distance from the origin
/// to the edge, so the playable world spans -half to +half on both axes.
/// </summary>
public sealed class WorldMap
{
    public const long WaterLevel = -1500;

    private readonly long[] _heights;
    private readonly int[] _depotIds;
    private readonly List<Depot> _depots = new();
    private readonly ProceduralTerrain _terrain;

    public WorldMap(int halfSize, ulong seed = 0)
    {
        // The stored arrays grow with the square of the size, so larger worlds must go through the
        // procedural constructor.
        if (halfSize > 1024)
            throw new ArgumentOutOfRangeException(nameof(halfSize), halfSize, "Stored maps are small; large worlds are procedural.");
        HalfSize = halfSize;
        Seed = seed;
        GeneratorVersion = 1;
        var size = halfSize * 2;
        // A grid with n cells per side has n + 1 vertices per side, so there is one more row and
        // column than the cell array.
        _heights = new long[(size + 1) * (size + 1)];
        _depotIds = new int[size * size];
    }

    internal WorldMap(ProceduralTerrain terrain)
    {
        HalfSize = terrain.HalfSize;
        Seed = terrain.Seed;
        GeneratorVersion = terrain.GeneratorVersion;
        _terrain = terrain;
    }

    public int HalfSize { get; }
    public ulong Seed { get; }
    public int GeneratorVersion { get; }
    public bool IsProcedural => _terrain != null;

    /// <summary>
    /// On procedural worlds only the start deposits are listed; the others are found per chunk
    /// through DepotsInChunk.
    /// </summary>
    public IReadOnlyList<Depot> Depots => _terrain == null ? _depots : _terrain.StartDepots;

    /// <summary>
    /// The upper bound is exclusive because the cell at x uses vertices x and x + 1, which must
    /// stay at or below HalfSize.
    /// </summary>
    public bool IsInside(GridPos cell) => cell.X >= -HalfSize && cell.X < HalfSize && cell.Z >= -HalfSize && cell.Z < HalfSize;

    /// <summary>Height on the 1 m vertex grid; vertices sit at half-integer positions (GDD 19.7).</summary>
    public long VertexHeight(int x, int z) => _terrain == null ? _heights[VertexIndex(x, z)] : _terrain.VertexHeight(x, z);

    /// <summary>
    /// Only stored maps have a height array, so this must not be called on a procedural world.
    /// </summary>
    public void SetVertexHeight(int x, int z, long height) => _heights[VertexIndex(x, z)] = height;

    /// <summary>Flat means all four corners are at zero - only flat cells can hold machines (GDD 9.3).</summary>
    public bool IsFlat(GridPos cell)
        => IsInside(cell)
            && VertexHeight(cell.X, cell.Z) == 0 && VertexHeight(cell.X + 1, cell.Z) == 0
            && VertexHeight(cell.X, cell.Z + 1) == 0 && VertexHeight(cell.X + 1, cell.Z + 1) == 0;

    /// <summary>A cell whose corners are mostly below the waterline is a lake (GDD 6.1).</summary>
    public bool IsWater(GridPos cell)
        => IsInside(cell) && (_terrain != null
            ? _terrain.IsWater(cell)
            : VertexHeight(cell.X, cell.Z) + VertexHeight(cell.X + 1, cell.Z)
                + VertexHeight(cell.X, cell.Z + 1) + VertexHeight(cell.X + 1, cell.Z + 1) < -6000);

    public bool IsRiver(GridPos cell) => _terrain == null ? IsWater(cell) : IsInside(cell) && _terrain.IsRiver(cell);

    public long WaterSurfaceAt(GridPos cell) => WaterLevel + (_terrain != null && IsInside(cell) ? _terrain.WaterRise(cell) : 0);
    public Biome BiomeAt(GridPos cell) => _terrain == null || !IsInside(cell) ? Biome.Meadow : _terrain.BiomeAt(cell);

    public Depot? DepotAt(GridPos cell)
    {
        if (!IsInside(cell)) return null;
        if (_terrain != null) return _terrain.DepotAt(cell);
        var id = _depotIds[CellIndex(cell)];
        // Id 0 means no depot, which is why ids start at 1.
        return id == 0 ? null : _depots[id - 1];
    }

    public IReadOnlyList<Depot> DepotsInChunk(int chunkX, int chunkZ)
        => _terrain == null ? Array.Empty<Depot>() : _terrain.DepotsInChunk(chunkX, chunkZ);

    public TerrainSampler CreateSampler() => new(this, _terrain);

    /// <summary>Depot ids are 1-based and equal the index in <see cref="Depots"/>.</summary>
    public Depot AddDepot(ItemType resource, DepotRichness richness, GridPos centre)
    {
        var depot = new Depot(_depots.Count + 1, resource, richness, centre);
        _depots.Add(depot);
        return depot;
    }

    public void AssignCell(GridPos cell, Depot depot)
    {
        var index = CellIndex(cell);
        // The first depot to claim a cell keeps it, so overlapping paint never counts a cell
        // twice.
        if (_depotIds[index] != 0) return;
        _depotIds[index] = depot.Id;
        depot.CellCount++;
    }

    private int VertexIndex(int x, int z) => (z + HalfSize) * (HalfSize * 2 + 1) + (x + HalfSize);

    private int CellIndex(GridPos cell) => (cell.Z + HalfSize) * (HalfSize * 2) + (cell.X + HalfSize);
}

/*
 * Answers height, biome, water-surface and water queries for single points, from the procedural
 * terrain through a field cache owned by this sampler, or from the stored map when there is no
 * procedural terrain.
 */
namespace FenraTix.Simulation.World;

/// <summary>Samples the same procedural terrain as the map while reusing one cache of noise/region fields per worker.</summary>
public sealed class TerrainSampler
{
    private readonly WorldMap _map;
    private readonly ProceduralTerrain _terrain;
    private readonly ProceduralTerrain.Fields _fields;

    internal TerrainSampler(WorldMap map, ProceduralTerrain terrain)
    {
        _map = map;
        _terrain = terrain;
        // Stays null for stored maps; every procedural call below is guarded by the same null test
        // on _terrain.
        _fields = terrain?.CreateFields();
    }

    public long Height(int x, int z)
    {
        if (_terrain != null) return _terrain.SampleHeight(x, z, _fields);
        // The stored vertex grid runs from -HalfSize to +HalfSize inclusive, so clamping keeps
        // VertexHeight in range and repeats edge heights outward.
        x = Math.Max(-_map.HalfSize, Math.Min(_map.HalfSize, x));
        z = Math.Max(-_map.HalfSize, Math.Min(_map.HalfSize, z));
        return _map.VertexHeight(x, z);
    }

    public Biome BiomeAt(int x, int z)
        => _terrain == null ? Biome.Meadow : _terrain.SampleBiome(x, z, _fields);

    public long WaterSurface(int x, int z)
        => WorldMap.WaterLevel + (_terrain != null ? _terrain.SampleWaterRise(x, z, _fields) : 0);

    /// <summary>
    /// Compares the sum of the four corners with four times the surface, so the corners' mean must
    /// be strictly below it; with surface -1500, corners -2000, -2000, -1000 and -1000 sum to
    /// exactly -6000 and are not water.
    /// </summary>
    public bool IsWater(int x, int z)
        => Height(x, z) + Height(x + 1, z) + Height(x, z + 1) + Height(x + 1, z + 1) < WaterSurface(x, z) * 4L;
}

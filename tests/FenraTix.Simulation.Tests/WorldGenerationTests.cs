/*
 * Checks the world generator: that a seed fixes the map and that a map's sampler agrees with the
 * map. It also covers how depots are listed and looked up, the bounds and sizes of stored and
 * procedural maps, and which generator versions are accepted. Generate takes a half size, a seed
 * and a generator version. NewMap and StoredMap come from the shared Host helpers, and CellsOf
 * counts a depot's cells by asking the map cell by cell.
 */
using System.IO;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class WorldGenerationTests
{
    [Fact]
    public void SameSeedGivesTheSameWorldAndTheSamplerAgreesWithTheMap()
    {
        var map = NewMap(42);
        var again = NewMap(42);
        var other = NewMap(43);
        var sampler = map.CreateSampler();
        // Same seed, same depots: ids, resources, centres and cell counts match in order.
        Assert.Equal(map.Depots.Select(d => (d.Id, d.Resource, d.Centre, d.CellCount)),
            again.Depots.Select(d => (d.Id, d.Resource, d.Centre, d.CellCount)));

        var differs = false;
        var water = 0;
        // Samples a sparse grid, in steps of 11 in x and 13 in z across -320 to 320, comparing the
        // map, its sampler and a second map of the same seed point by point.
        for (var x = -320; x <= 320; x += 11)
        for (var z = -320; z <= 320; z += 13)
        {
            var cell = new GridPos(x, z);
            Assert.Equal(map.VertexHeight(x, z), again.VertexHeight(x, z));
            Assert.Equal(map.VertexHeight(x, z), sampler.Height(x, z));
            Assert.Equal(map.BiomeAt(cell), sampler.BiomeAt(x, z));
            // Seed 43 must differ in at least one sampled height, showing that the seed matters.
            differs |= map.VertexHeight(x, z) != other.VertexHeight(x, z);
            if (map.IsRiver(cell)) continue;
            // Away from rivers the water level is the plain one, on the map and in the sampler.
            Assert.Equal(WorldMap.WaterLevel, map.WaterSurfaceAt(cell));
            Assert.Equal(map.IsWater(cell), sampler.IsWater(x, z));
            water += map.IsWater(cell) ? 1 : 0;
        }
        Assert.True(differs);
        Assert.True(water > 0);
        // Past its half size a procedural sampler goes on with the ground a larger map of the seed has.
        var beyond = WorldGenerator.Generate(128, 42, 5).CreateSampler();
        var larger = WorldGenerator.Generate(512, 42, 5);
        for (var x = 130; x < 400; x += 7)
            Assert.Equal(larger.VertexHeight(x, 50), beyond.Height(x, 50));
        // The start area is flat and dry.
        Assert.True(map.IsFlat(new GridPos(0, 0)));
        Assert.False(map.IsWater(new GridPos(0, 0)));
    }

    [Fact]
    public void DepotQueriesAgreeWithTheDepotLists()
    {
        var map = NewMap();
        // The start depots come in this fixed order, six of them; hidden regional depots such as
        // the bauxite of chunk (1, -8) are listed per chunk instead.
        Assert.Equal(new[] { ItemType.Ferrite, ItemType.Cuprite, ItemType.AnthraciteCoal, ItemType.BasaltStone,
            ItemType.SilicaSand, ItemType.CrudeHydrocarbons }, map.Depots.Select(d => d.Resource));
        var regional = map.DepotsInChunk(1, -8);
        Assert.Contains(regional, d => d.Resource == ItemType.Bauxite && d.IsHidden);
        // Each depot's CellCount must equal the cells the map assigns to it within four cells of
        // its centre, so all its cells lie in that 9 by 9 square.
        foreach (var depot in map.Depots.Concat(regional))
            Assert.Equal(depot.CellCount, CellsOf(map, depot));
        Assert.Null(map.DepotAt(new GridPos(0, 0)));
        // Chunk (0, 0), the start area, has no regional depots.
        Assert.Empty(map.DepotsInChunk(0, 0));
    }

    [Fact]
    public void StoredMapsAreReproducibleAndBoundedAndUnknownVersionsThrow()
    {
        // Version 1 builds a stored map rather than a procedural one, and the same seed reproduces
        // it.
        var map = WorldGenerator.Generate(64, 7, 1);
        var again = WorldGenerator.Generate(64, 7, 1);
        Assert.False(map.IsProcedural);
        Assert.Equal(1, map.GeneratorVersion);
        Assert.Equal(map.Depots.Select(d => (d.Resource, d.Centre, d.Richness, d.CellCount)),
            again.Depots.Select(d => (d.Resource, d.Centre, d.Richness, d.CellCount)));
        foreach (var depot in map.Depots)
            Assert.Equal(depot.CellCount, CellsOf(map, depot));
        var sampler = map.CreateSampler();
        for (var x = -64; x <= 64; x += 4)
            Assert.Equal(map.VertexHeight(x, 30), sampler.Height(x, 30));
        // Some cell of row z = 40 between x = -60 and 59 is not flat, so the stored map has
        // relief.
        Assert.Contains(Enumerable.Range(-60, 120), x => !map.IsFlat(new GridPos(x, 40)));

        // The upper edge is exclusive, the lower inclusive.
        Assert.True(map.IsInside(new GridPos(-64, 63)));
        Assert.False(map.IsInside(new GridPos(64, 0)));
        Assert.False(map.IsInside(new GridPos(0, -65)));
        Assert.Null(map.DepotAt(new GridPos(64, 0)));
        Assert.Equal(Biome.Meadow, map.BiomeAt(new GridPos(3, 3)));

        // Procedural sizes round up to whole chunks; stored maps stay small.
        Assert.Equal(128, WorldGenerator.Generate(100, 1, 2).HalfSize);
        Assert.Throws<ArgumentOutOfRangeException>(() => WorldGenerator.Generate(2048, 1, 1));
        // Version 0 and any version past LatestVersion are unknown and refused with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => WorldGenerator.Generate(64, 1, 0));
        Assert.Throws<InvalidDataException>(() => WorldGenerator.Generate(64, 1, WorldGenerator.LatestVersion + 1));
    }

    [Fact]
    public void OlderGeneratorsHaveNoOilAtTheStart()
    {
        // Crude hydrocarbons appear among the start depots with version 4 but not with version 3.
        Assert.DoesNotContain(WorldGenerator.Generate(256, 42, 3).Depots, d => d.Resource == ItemType.CrudeHydrocarbons);
        Assert.Contains(WorldGenerator.Generate(256, 42, 4).Depots, d => d.Resource == ItemType.CrudeHydrocarbons);
    }

    /// <summary>
    /// Counts the cells of the 9 by 9 square around the depot centre whose depot is this very
    /// object, compared by reference.
    /// </summary>
    private static int CellsOf(WorldMap map, Depot depot)
    {
        var cells = 0;
        for (var x = depot.Centre.X - 4; x <= depot.Centre.X + 4; x++)
        for (var z = depot.Centre.Z - 4; z <= depot.Centre.Z + 4; z++)
            if (ReferenceEquals(map.DepotAt(new GridPos(x, z)), depot)) cells++;
        return cells;
    }
}

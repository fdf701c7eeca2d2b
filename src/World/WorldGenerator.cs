/*
 * Builds worlds by generator version: version 1 fills a stored map with hills and then resource
 * depots, both drawn from a single Pcg32 stream; versions 2 up to LatestVersion wrap a
 * ProceduralTerrain whose half size is rounded up to whole MapChunk.Size chunks, at least one; any
 * other version throws. Because hills and depots share one stream, the order of calls and the
 * number of draws decide the whole stored world for a seed.
 */
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Random;

namespace FenraTix.Simulation.World;

/// <summary>Creates the game's one shared, lazily sampled unbounded terrain.</summary>
public static class WorldGenerator
{
    public const int LatestVersion = 7;
    public const int FullHalfSize = 8192;
    public const int DefaultHalfSize = 2048;
    /// <summary>
    /// Hills whose footprint would reach within this distance of the origin are dropped.
    /// </summary>
    private const int StartAreaRadius = 22;

    private static readonly ItemType[] Resources =
    {
        ItemType.Ferrite,
        ItemType.Cuprite,
        ItemType.AnthraciteCoal,
        ItemType.BasaltStone,
        ItemType.SilicaSand
    };

    /// <summary>
    /// Indexed in step with Resources; these are attempts, and rejected ones add no depot.
    /// </summary>
    private static readonly int[] DepotsPerResource = { 16, 14, 12, 10, 9 };

    private const int HillCount = 34;
    private const int MinHillPeak = 15_000;
    private const int MaxHillPeak = 45_000;

    /// <summary>Current worlds are unbounded procedural ground. Version 1 keeps stored maps available.</summary>
    public static WorldMap Generate(int halfSize, ulong seed, int version) => version switch
    {
        1 => Generate(halfSize, seed),
        >= 2 and <= LatestVersion => new WorldMap(new ProceduralTerrain(Math.Max(MapChunk.Size, (halfSize + MapChunk.Size - 1) / MapChunk.Size * MapChunk.Size), seed, version)),
        _ => throw new System.IO.InvalidDataException($"World generator {version} is not known to this version of the game.")
    };

    /// <summary>Generates the original stored hills and resource depots. New games use the infinite generator above.</summary>
    public static WorldMap Generate(int halfSize, ulong seed)
    {
        // Equal seeds must give equal worlds (GDD 5), so all randomness goes through PCG.
        var map = new WorldMap(halfSize, seed);
        var random = new Pcg32(seed, stream: 54);

        // Hills go first because depot placement tests IsFlat, which reads the raised heights.
        GenerateHills(map, random);
        GenerateDepots(map, random);
        return map;
    }

    private static void GenerateHills(WorldMap map, Pcg32 random)
    {
        var halfSize = map.HalfSize;
        for (var i = 0; i < HillCount; i++)
        {
            // All four draws happen before the start-area test, so a skipped hill still uses
            // exactly four values.
            var radius = random.Range(5, 14);
            var centreX = random.Range(-halfSize + 4, halfSize - 4);
            var centreZ = random.Range(-halfSize + 4, halfSize - 4);
            var peak = random.Range(MinHillPeak, MaxHillPeak);
            var distance = (long)centreX * centreX + (long)centreZ * centreZ;
            // A radius-10 hill is skipped when its centre lies within 32 cells of the origin.
            if (distance < (long)(StartAreaRadius + radius) * (StartAreaRadius + radius)) continue;

            var radiusSquared = (long)radius * radius;
            for (var x = centreX - radius; x <= centreX + radius; x++)
            for (var z = centreZ - radius; z <= centreZ + radius; z++)
            {
                if (x < -halfSize || x > halfSize || z < -halfSize || z > halfSize) continue;
                var dx = x - centreX;
                var dz = z - centreZ;
                var d2 = dx * dx + dz * dz;
                if (d2 >= radiusSquared) continue;
                // Falls off as peak times (1 - d²/r²)²; with radius 10 and d² = 50 the height is a
                // quarter of the peak.
                var height = peak * (radiusSquared - d2) * (radiusSquared - d2) / (radiusSquared * radiusSquared);
                // Where hills overlap, the higher value wins.
                if (height > map.VertexHeight(x, z)) map.SetVertexHeight(x, z, height);
            }
        }
    }

    private static void GenerateDepots(WorldMap map, Pcg32 random)
    {
        var halfSize = map.HalfSize;
        // One deposit of each kind right at the start, then the rest of the world.
        for (var i = 0; i < Resources.Length; i++)
        {
            // Spreads the five start deposits about 72 degrees apart, each shifted by -20 to 19
            // degrees.
            var angle = i * 360 / Resources.Length + random.Range(-20, 20);
            var centre = PointOnRing(angle, random.Range(9, 16));
            var depot = map.AddDepot(Resources[i], DepotRichness.Rich, centre);
            // Range excludes its upper bound, so start deposits get radius 2 or 3.
            PaintDepot(map, depot, random.Range(2, 4), random);
        }

        for (var resource = 0; resource < Resources.Length; resource++)
        for (var i = 0; i < DepotsPerResource[resource]; i++)
        {
            var centre = new GridPos(random.Range(-halfSize + 6, halfSize - 6), random.Range(-halfSize + 6, halfSize - 6));
            // A slope or an existing depot at the centre rejects the attempt before its richness
            // and radius are drawn.
            if (!map.IsFlat(centre) || map.DepotAt(centre) != null) continue;
            var depot = map.AddDepot(Resources[resource], RandomRichness(random), centre);
            PaintDepot(map, depot, random.Range(1, 5), random);
        }
    }

    private static DepotRichness RandomRichness(Pcg32 random)
    {
        var roll = random.Range(0, 100);
        // Roll 0-49 gives Thin, 50-84 Rich, 85-99 Motherlode.
        return roll < 50 ? DepotRichness.Thin : roll < 85 ? DepotRichness.Rich : DepotRichness.Motherlode;
    }

    /// <summary>Scatter nodes around the centre so a large deposit spreads out instead of forming a square.</summary>
    private static void PaintDepot(WorldMap map, Depot depot, int radius, Pcg32 random)
    {
        // Adding the radius widens the circle slightly: radius 2 gives a limit of 6, so offset (2,
        // 1) with distance 5 can be included.
        var radiusSquared = (long)radius * radius + radius;
        for (var x = depot.Centre.X - radius; x <= depot.Centre.X + radius; x++)
        for (var z = depot.Centre.Z - radius; z <= depot.Centre.Z + radius; z++)
        {
            var cell = new GridPos(x, z);
            if (!map.IsFlat(cell)) continue;
            long dx = x - depot.Centre.X, dz = z - depot.Centre.Z;
            var distance = dx * dx + dz * dz;
            // The centre is always taken without a draw; every other flat cell draws its own
            // 60-105 percent factor, so with limit 6 offset (2, 1) passes only when the factor is
            // 84 or more. AssignCell leaves cells already owned by an earlier depot unchanged.
            if (distance == 0 || distance <= radiusSquared * random.Range(60, 106) / 100)
                map.AssignCell(cell, depot);
        }
    }

    /// <summary>One of the eight ring positions; diagonals are shortened to keep roughly the same distance.</summary>
    private static GridPos PointOnRing(int degrees, int distance)
    {
        // Maps negative angles into 0-359 first, so -15 becomes 345 and sector 7.
        var index = ((degrees % 360) + 360) % 360 / 45;
        int dx = index is 0 or 1 or 7 ? 1 : index is 3 or 4 or 5 ? -1 : 0;
        int dz = index is 1 or 2 or 3 ? 1 : index is 5 or 6 or 7 ? -1 : 0;
        // 7/10 approximates 1/√2: sector 7 at distance 10 gives (7, -7).
        var d = dx != 0 && dz != 0 ? distance * 7 / 10 : distance;
        return new GridPos(dx * d, dz * d);
    }
}

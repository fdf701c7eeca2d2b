/*
 * Builds a seeded map of heights, water, rivers, biomes and resource depots, one cached chunk at a
 * time, with every value following from the seed and generator version. The constructor derives a
 * separate sub-seed for each noise field. From version 6 it places mountains, and from version 7
 * it traces river segments downhill from them. It always lays out the start depots around the
 * origin. Chunk generates a missing MapChunk: Generate fills its corner heights through
 * ComputeHeight, which blends Land with river, lake and start-fade terms, then derives the
 * per-cell water, river, biome and depot data. Mountains and river segments must exist before any
 * chunk is built, because ComputeHeight reads them.
 */
using System;
using System.Collections.Generic;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Random;

namespace FenraTix.Simulation.World;

internal sealed class ProceduralTerrain
{
    /// <summary>
    /// Heights are forced to zero within this Euclidean radius of the origin, and DepotAt checks
    /// start depots inside the square of this half-width.
    /// </summary>
    public const int StartAreaRadius = 32;
    /// <summary>
    /// StartFade reaches its full 65,536 at this radius.
    /// </summary>
    private const int StartFadeEnd = 72;
    /// <summary>
    /// When the cache holds this many chunks, Chunk clears it entirely before adding the next one.
    /// </summary>
    private const int MaxCachedChunks = 1024;
    /// <summary>
    /// Full water depth, used as the denominator when ComputeHeight blends land into water.
    /// </summary>
    private const long WaterDepth = 8_000;
    /// <summary>
    /// Final heights whose magnitude is below this are snapped to zero, and FlatInChunk treats only
    /// zero corners as flat.
    /// </summary>
    private const long FlatTolerance = 300;

    /// <summary>
    /// Indexed in step with ResourceWeights, which PickResource walks as a cumulative table.
    /// </summary>
    private static readonly ItemType[] Resources =
        { ItemType.Ferrite, ItemType.Cuprite, ItemType.AnthraciteCoal, ItemType.BasaltStone, ItemType.SilicaSand };
    /// <summary>
    /// Used for the start depots from generator version 4 onwards, adding oil as a sixth start
    /// resource.
    /// </summary>
    private static readonly ItemType[] StartResourcesWithOil =
        { ItemType.Ferrite, ItemType.Cuprite, ItemType.AnthraciteCoal, ItemType.BasaltStone, ItemType.SilicaSand, ItemType.CrudeHydrocarbons };
    /// <summary>
    /// These weights total 100, so a pick from Range(0, 100) falls inside the table.
    /// </summary>
    private static readonly int[] ResourceWeights = { 26, 23, 20, 16, 15 };
    /// <summary>
    /// StepX and StepZ are the cosine and sine, scaled by 1000, of 16 bearings 22.5 degrees apart;
    /// index 0 points along +X and index 4 along +Z. Callers multiply by a distance and divide by
    /// 1000, so with dir 2 and a step of 8 both components become 707*8/1000 = 5.
    /// </summary>
    private static readonly long[] StepX =
    {
        1000, 924, 707, 383, 0, -383, -707, -924,
        -1000, -924, -707, -383, 0, 383, 707, 924
    };
    private static readonly long[] StepZ =
    {
        0, 383, 707, 924, 1000, 924, 707, 383,
        0, -383, -707, -924, -1000, -924, -707, -383
    };

    /// <summary>
    /// Each noise field gets its own sub-seed (indices 1 to 11), so changing one field does not
    /// shift the others.
    /// </summary>
    private readonly ulong _elevationSeed;
    private readonly ulong _highlandSeed;
    private readonly ulong _moistureSeed;
    private readonly ulong _riverSeed;
    private readonly ulong _riverWarpXSeed;
    private readonly ulong _riverWarpZSeed;
    private readonly ulong _riverMaskSeed;
    private readonly ulong _lakeSeed;
    private readonly ulong _depotSeed;
    private readonly ulong _mountainSeed;
    private readonly ulong _valleySeed;
    /// <summary>
    /// Cached chunks keyed by chunk X in the high 32 bits and chunk Z in the low 32.
    /// </summary>
    private readonly Dictionary<long, MapChunk> _chunks = new();
    private readonly List<Depot> _startDepots = new();
    /// <summary>
    /// Each start-area cell a start depot covers, mapped to its depot; these cells are kept outside
    /// the chunks.
    /// </summary>
    private readonly Dictionary<GridPos, Depot> _startDepotCells = new();
    /// <summary>
    /// Centre, radius and peak height of each range; written once by PlaceMountains and read by
    /// Land for every height sample.
    /// </summary>
    private readonly List<(long x, long z, long radius, long peakHeight)> _mountains = new();
    private readonly List<RiverSegment> _segments = new();
    /// <summary>
    /// Each river segment is listed under every chunk its padded bounding box touches, so RiverAt
    /// only scans the segments of one chunk.
    /// </summary>
    private readonly Dictionary<long, List<RiverSegment>> _segmentsByChunk = new();
    /// <summary>
    /// Centre and radius of the lakes that end rivers; RiverLakeAt scans the whole list for every
    /// sample.
    /// </summary>
    private readonly List<(long x, long z, long radius)> _riverLakes = new();

    /// <summary>
    /// PlaceMountains must run before PlaceRivers, because rivers follow Land, and Land includes
    /// the mountains.
    /// </summary>
    public ProceduralTerrain(int halfSize, ulong seed, int generatorVersion = 2)
    {
        HalfSize = halfSize;
        Seed = seed;
        GeneratorVersion = generatorVersion;
        _elevationSeed = IntNoise.Derive(seed, 1);
        _highlandSeed = IntNoise.Derive(seed, 2);
        _moistureSeed = IntNoise.Derive(seed, 3);
        _riverSeed = IntNoise.Derive(seed, 4);
        _riverWarpXSeed = IntNoise.Derive(seed, 5);
        _riverWarpZSeed = IntNoise.Derive(seed, 6);
        _riverMaskSeed = IntNoise.Derive(seed, 7);
        _lakeSeed = IntNoise.Derive(seed, 8);
        _depotSeed = IntNoise.Derive(seed, 9);
        _mountainSeed = IntNoise.Derive(seed, 10);
        _valleySeed = IntNoise.Derive(seed, 11);
        if (generatorVersion >= 6) PlaceMountains();
        if (generatorVersion >= 7) PlaceRivers();
        CreateStartDepots();
    }

    public int HalfSize { get; }
    public ulong Seed { get; }
    public int GeneratorVersion { get; }
    public IReadOnlyList<Depot> StartDepots => _startDepots;

    /// <summary>
    /// Only the upper side is clamped, so a vertex at x or z equal to HalfSize is read from the
    /// last chunk inside the map, whose height grid includes its far row of corners, instead of
    /// generating a chunk beyond the edge.
    /// </summary>
    public long VertexHeight(int x, int z)
    {
        var chunkX = IntNoise.FloorDiv(Math.Min(x, HalfSize - 1), MapChunk.Size);
        var chunkZ = IntNoise.FloorDiv(Math.Min(z, HalfSize - 1), MapChunk.Size);
        return Chunk(chunkX, chunkZ).Height(x, z);
    }

    /// <summary>
    /// Like the lookups below, this generates the cell's chunk on first access.
    /// </summary>
    public bool IsWater(GridPos cell)
    {
        var chunk = ChunkOf(cell);
        return chunk.Water[chunk.CellIndex(cell.X, cell.Z)];
    }

    public bool IsRiver(GridPos cell)
    {
        var chunk = ChunkOf(cell);
        return chunk.River[chunk.CellIndex(cell.X, cell.Z)];
    }

    /// <summary>
    /// The value returned is the average of the rises at the cell's four corners, as computed in
    /// Generate.
    /// </summary>
    public long WaterRise(GridPos cell)
    {
        var chunk = ChunkOf(cell);
        return chunk.WaterRise[chunk.CellIndex(cell.X, cell.Z)];
    }

    /// <summary>
    /// Packs the chunk X into the high 32 bits and the chunk Z into the low 32. It must match the
    /// keys built in Chunk and AddSegment, or river lookups miss their chunk.
    /// </summary>
    private static long ChunkKey(long x, long z) =>
        ((long)IntNoise.FloorDiv((int)x, MapChunk.Size) << 32)
        ^ unchecked((uint)IntNoise.FloorDiv((int)z, MapChunk.Size));

    /// <summary>
    /// Integer square root by Newton's method, starting from n itself. For n = 10: r=10 and s=5,
    /// then r=5 and s=3, then r=3 and s=3, so the loop stops and returns 3. Non-positive input
    /// returns 0.
    /// </summary>
    private static long ISqrt(long n)
    {
        if (n <= 0) return 0;
        long r = n, s = (r + 1) / 2;
        while (s < r) { r = s; s = (r + n / r) / 2; }
        return r;
    }

    /// <summary>
    /// Traces each river as a chain of 8-cell segments walked downhill from a mountain flank. The
    /// water level along the chain never increases.
    /// </summary>
    private void PlaceRivers()
    {
        // Uses a separate generator derived from the mountain seed, so drawing river randomness
        // does not change the mountains already placed.
        var random = new Pcg32(IntNoise.Derive(_mountainSeed, 99), 54);
        var fields = new Fields(this);
        // Samples the faded dry land the same way ComputeHeight does, but leaves out water, so
        // rivers follow the ground rather than other rivers.
        long LandAt(long x, long z) =>
            Land((int)x, (int)z, fields, out _, out _, out _, out _, out _) * StartFade((int)x, (int)z) / 65_536;
        foreach (var (cx, cz, radius, _) in _mountains)
        {
            // Each spring starts on a mountain's flank and works its way downhill.
            var sources = 1 + random.Range(0, 2);
            for (var n = 0; n < sources; n += 1)
            {
                var dir = random.Range(0, 16);
                // Starts the spring a fraction of the radius out from the peak. With radius 200,
                // reach 40 and dir 0, lx = cx + 1000*200*40/100/1000 = cx + 80.
                var reach = random.Range(35, 51);
                var lx = cx + StepX[dir] * radius * reach / 100 / 1000;
                var lz = cz + StepZ[dir] * radius * reach / 100 / 1000;
                var land = LandAt(lx, lz);
                // The water level begins at 12,000 below the local land, and never below zero.
                var rise = Math.Max(0L, land - 12_000);
                var straggleSteps = 0;
                // The number of low-ground steps the river runs before it ends in a lake.
                var limit = random.Range(4, 24);
                for (var step = 1; step <= 600; step += 1)
                {
                    // Turn towards whatever looks lowest among the nearby forward directions.
                    var best = -1;
                    var bestScore = long.MaxValue;
                    for (var d = 0; d < 16; d += 1)
                    {
                        // Circular distance between the two bearings, from 0 to 8; d=15 and dir=1
                        // give min(14, 2) = 2. Only turns of up to 90 degrees are scored. Each
                        // step of turn costs 900, and up to 1600 of jitter is added. Because d ==
                        // dir always qualifies, best is always set.
                        var offset = Math.Min(Math.Abs(d - dir), 16 - Math.Abs(d - dir));
                        if (offset > 4) continue;
                        var score = LandAt(lx + StepX[d] * 8 / 1000, lz + StepZ[d] * 8 / 1000)
                                    + offset * 900L + random.Range(0, 1600);
                        if (score < bestScore) { bestScore = score; best = d; }
                    }
                    dir = best;
                    var nx = lx + StepX[dir] * 8 / 1000;
                    var nz = lz + StepZ[dir] * 8 / 1000;
                    var nextLand = LandAt(nx, nz);
                    // Stop at the map's edge, near the start area, or where the ground climbs too steeply.
                    if (Math.Abs(nx) > HalfSize - 70 || Math.Abs(nz) > HalfSize - 70 ||
                        nx * nx + nz * nz < 14_884 || nextLand > land + 15_000)
                    {
                        break;
                    }
                    // The water level may not rise above the lowest ground to either side.
                    var left = (dir + 4) % 16;
                    var right = (dir + 12) % 16;
                    var neighbour = nextLand;
                    foreach (var offset in new long[] { 6, 12 })
                    {
                        neighbour = Math.Min(neighbour, Math.Min(
                            LandAt(nx + StepX[left] * offset / 1000, nz + StepZ[left] * offset / 1000),
                            LandAt(nx + StepX[right] * offset / 1000, nz + StepZ[right] * offset / 1000)));
                    }
                    // On low ground the level drops to zero. Elsewhere it may only stay the same
                    // or fall, and it stays 12,000 below the lowest side sample. With rise 20,000
                    // and neighbour 25,000, nextRise = min(20,000, 13,000) = 13,000.
                    var nextRise = nextLand <= 3_000 ? 0
                        : Math.Min(rise, Math.Max(0, neighbour - 12_000));
                    // The channel widens with distance travelled: half-width 3 at step 1, 4 from
                    // step 25, and capped at 6 from step 75.
                    var half = Math.Min(6, 3 + step / 25);
                    AddSegment(new RiverSegment
                    {
                        Ax = lx, Az = lz, Bx = nx, Bz = nz, RiseA = rise, RiseB = nextRise, Half = half,
                    });
                    lx = nx;
                    lz = nz;
                    land = nextLand;
                    rise = nextRise;
                    // Once on low ground the river runs on for a while and then ends in a lake of
                    // its own, unless that lake would come too close to the map's edge.
                    if (land <= 3_000)
                    {
                        // This counter is never reset, so low steps count toward the limit even if
                        // higher ground comes in between.
                        straggleSteps += 1;
                        if (straggleSteps >= limit)
                        {
                            var lakeRadius = random.Range(22, 42);
                            // A lake that would reach within 40 cells of the edge is dropped; the
                            // river then simply ends.
                            if (Math.Abs(lx) >= HalfSize - lakeRadius - 40 ||
                                Math.Abs(lz) >= HalfSize - lakeRadius - 40)
                            {
                                break;
                            }
                            _riverLakes.Add((lx, lz, lakeRadius));
                            break;
                        }
                        continue;
                    }
                }
            }
        }
    }

    private void AddSegment(RiverSegment segment)
    {
        _segments.Add(segment);
        // The padding covers the whole bank, which reaches Half*5/2 in RiverAt, plus a margin of
        // 2; for Half 6 it is 17 cells.
        var pad = segment.Half * 5 / 2 + 2;
        var minX = Math.Min(segment.Ax, segment.Bx) - pad;
        var maxX = Math.Max(segment.Ax, segment.Bx) + pad;
        var minZ = Math.Min(segment.Az, segment.Bz) - pad;
        var maxZ = Math.Max(segment.Az, segment.Bz) + pad;
        for (var chunkZ = IntNoise.FloorDiv((int)minZ, MapChunk.Size); chunkZ <= IntNoise.FloorDiv((int)maxZ, MapChunk.Size); chunkZ += 1)
        {
            for (var chunkX = IntNoise.FloorDiv((int)minX, MapChunk.Size); chunkX <= IntNoise.FloorDiv((int)maxX, MapChunk.Size); chunkX += 1)
            {
                // Same packing as ChunkKey and Chunk, so RiverAt finds the lists built here.
                var key = ((long)chunkX << 32) ^ unchecked((uint)chunkZ);
                if (!_segmentsByChunk.TryGetValue(key, out var list))
                {
                    list = new List<RiverSegment>();
                    _segmentsByChunk.Add(key, list);
                }
                list.Add(segment);
            }
        }
    }

    /// <summary>
    /// Returns a 0 to 65,536 depth from the deepest nearby segment. It projects the point onto each
    /// segment as fixed-point t, clamped to the segment, so the ends are round. The depth is full
    /// within Half, then falls off linearly in squared distance to zero at Half*5/2. With Half 4,
    /// channel is 16 and outer is 100, so distSq 58 gives (100-58)*65536/84 = 32,768. The rise is
    /// interpolated at that segment's t.
    /// </summary>
    private long RiverAt(long x, long z, out long rise)
    {
        rise = 0;
        if (!_segmentsByChunk.TryGetValue(ChunkKey(x, z), out var list)) return 0;
        var depth = 0L;
        foreach (var segment in list)
        {
            var dx = segment.Bx - segment.Ax;
            var dz = segment.Bz - segment.Az;
            // Clamping the length keeps a zero-length segment from dividing by zero.
            var lengthSq = Math.Max(1, dx * dx + dz * dz);
            var t = Math.Max(0, Math.Min(65_536, ((x - segment.Ax) * dx + (z - segment.Az) * dz) * 65_536 / lengthSq));
            var nearestX = segment.Ax + dx * t / 65_536;
            var nearestZ = segment.Az + dz * t / 65_536;
            var distSq = (x - nearestX) * (x - nearestX) + (z - nearestZ) * (z - nearestZ);
            var channel = (long)segment.Half * segment.Half;
            var half = segment.Half * 5 / 2;
            var outer = (long)half * half;
            if (distSq >= outer) continue;
            var value = distSq <= channel ? 65_536 : (outer - distSq) * 65_536 / (outer - channel);
            if (value > depth)
            {
                depth = value;
                rise = segment.RiseA + (segment.RiseB - segment.RiseA) * t / 65_536;
            }
        }
        return depth;
    }

    /// <summary>
    /// Depth from the river-end lakes. A noise lattice wobbles each lake's edge: with radius 30 and
    /// an edge sample of 26,000, outer = 30*65000/65536 = 29 and inner = 20. Depth is full inside
    /// 20 cells and fades to zero at 29.
    /// </summary>
    private long RiverLakeAt(long x, long z, Fields fields)
    {
        var depth = 0L;
        foreach (var (cx, cz, radius) in _riverLakes)
        {
            var dx = x - cx;
            var dz = z - cz;
            var distSq = dx * dx + dz * dz;
            // A cheap rejection at 1.5 times the radius, before the edge noise is sampled.
            var lim = radius * 3 / 2;
            if (distSq >= lim * lim) continue;
            var outer = radius * (52_000 + fields.LakeEdge.Sample((int)x, (int)z) / 2) / 65_536;
            var outerSq = outer * outer;
            var inner = outer * 7 / 10;
            var innerSq = inner * inner;
            var value = distSq <= innerSq ? 65_536 : distSq >= outerSq ? 0
                : (outerSq - distSq) * 65_536 / (outerSq - innerSq);
            depth = Math.Max(depth, value);
        }
        return depth;
    }

    /// <summary>
    /// Scatters mountain centres in a ring between minDistance and maxDistance from the origin, at
    /// least 700 cells apart (490,000 is 700 squared). It stops after 200 attempts even if fewer
    /// than wanted were placed.
    /// </summary>
    private void PlaceMountains()
    {
        var random = new Pcg32(_mountainSeed, 54);
        var wanted = 3 + random.Range(0, 2);
        var minDistance = Math.Min(450, HalfSize / 3);
        var maxDistance = Math.Max(minDistance + 1, HalfSize - 300);
        for (var attempt = 0; attempt < 200 && _mountains.Count < wanted; attempt += 1)
        {
            var x = random.Range(-maxDistance, maxDistance + 1);
            var z = random.Range(-maxDistance, maxDistance + 1);
            var distance = (long)x * x + (long)z * z;
            if (distance < (long)minDistance * minDistance ||
                distance > (long)maxDistance * maxDistance)
            {
                continue;
            }
            var apart = true;
            foreach (var (mx, mz, _, _) in _mountains)
            {
                // Accumulated with &= over every existing mountain, so a single close neighbour
                // rejects the candidate.
                apart &= (x - mx) * (x - mx) + (z - mz) * (z - mz) >= 490_000;
            }
            if (!apart) continue;
            var radius = random.Range(180, 280);
            var height = random.Range(40, 76) * 10_000;
            _mountains.Add((x, z, radius, height));
        }
    }

    public Biome BiomeAt(GridPos cell)
    {
        var chunk = ChunkOf(cell);
        return chunk.Biomes[chunk.CellIndex(cell.X, cell.Z)];
    }

    /// <summary>
    /// Start cells inside the square are answered from the start dictionary alone. This holds
    /// because start depots sit at most about 22 cells out, and NearStart keeps region depots away
    /// from the origin.
    /// </summary>
    public Depot? DepotAt(GridPos cell)
    {
        // The start depots do not fit the lattice of a region's extras, so keep them in a small
        // dictionary rather than in every chunk that happens to overlap one.
        if (Math.Abs(cell.X) <= StartAreaRadius && Math.Abs(cell.Z) <= StartAreaRadius)
        {
            return _startDepotCells.TryGetValue(cell, out var depot) ? depot : null;
        }
        var chunk = ChunkOf(cell);
        var id = chunk.DepotIds[chunk.CellIndex(cell.X, cell.Z)];
        // An id of 0 marks an unclaimed cell.
        return id == 0 ? null : chunk.Depots[id];
    }

    public IReadOnlyList<Depot> DepotsInChunk(int chunkX, int chunkZ) => Chunk(chunkX, chunkZ).DepotList;

    public MapChunk ChunkOf(GridPos cell) => Chunk(IntNoise.FloorDiv(cell.X, MapChunk.Size), IntNoise.FloorDiv(cell.Z, MapChunk.Size));

    /// <summary>
    /// After a clear, a chunk is regenerated from the same seeds as a new MapChunk object. Callers
    /// holding an older instance keep a separate object.
    /// </summary>
    public MapChunk Chunk(int chunkX, int chunkZ)
    {
        var key = ((long)chunkX << 32) ^ unchecked((uint)chunkZ);
        if (_chunks.TryGetValue(key, out var existing)) return existing;
        // No per-chunk eviction: once the cache is full it is cleared as a whole.
        if (_chunks.Count >= MaxCachedChunks) _chunks.Clear();
        var generated = Generate(chunkX, chunkZ);
        _chunks.Add(key, generated);
        return generated;
    }

    /// <summary>
    /// Heights are computed on the (Size+1) by (Size+1) corner lattice, so adjacent chunks compute
    /// the same shared edge corners. Cells are then classified from their four corners.
    /// </summary>
    private MapChunk Generate(int chunkX, int chunkZ)
    {
        var chunk = new MapChunk(chunkX, chunkZ);
        var originX = chunk.OriginX;
        var originZ = chunk.OriginZ;
        var fields = new Fields(this);
        // Heights and water rise share the lattice, so every neighbouring cell agrees on where
        // river water begins.
        var rises = new long[65 * 65];
        var rivers = new bool[65 * 65];
        for (var bz = 0; bz <= MapChunk.Size; bz += 1)
        {
            for (var bx = 0; bx <= MapChunk.Size; bx += 1)
            {
                chunk.Heights[bz * (MapChunk.Size + 1) + bx] =
                    ComputeHeight(originX + bx, originZ + bz, fields, out rises[bz * (MapChunk.Size + 1) + bx],
                        out rivers[bz * (MapChunk.Size + 1) + bx]);
            }
        }
        for (var cellZ = 0; cellZ < MapChunk.Size; cellZ += 1)
        {
            for (var cellX = 0; cellX < MapChunk.Size; cellX += 1)
            {
                var sum = chunk.Heights[cellZ * (MapChunk.Size + 1) + cellX]
                          + chunk.Heights[cellZ * (MapChunk.Size + 1) + cellX + 1]
                          + chunk.Heights[(cellZ + 1) * (MapChunk.Size + 1) + cellX]
                          + chunk.Heights[(cellZ + 1) * (MapChunk.Size + 1) + cellX + 1];
                var index = cellZ * MapChunk.Size + cellX;
                var rise = (rises[cellZ * (MapChunk.Size + 1) + cellX]
                            + rises[cellZ * (MapChunk.Size + 1) + cellX + 1]
                            + rises[(cellZ + 1) * (MapChunk.Size + 1) + cellX]
                            + rises[(cellZ + 1) * (MapChunk.Size + 1) + cellX + 1]) / 4;
                var adjacent = (rivers[cellZ * (MapChunk.Size + 1) + cellX] ? 1 : 0)
                               + (rivers[cellZ * (MapChunk.Size + 1) + cellX + 1] ? 1 : 0)
                               + (rivers[(cellZ + 1) * (MapChunk.Size + 1) + cellX] ? 1 : 0)
                               + (rivers[(cellZ + 1) * (MapChunk.Size + 1) + cellX + 1] ? 1 : 0);
                // Compares the sum of the four corners with four times the level, which avoids
                // dividing to get the average.
                chunk.Water[index] = sum < (WorldMap.WaterLevel + rise) * 4;
                chunk.WaterRise[index] = rise;
                // A cell counts as river only if it is under water and at least two of its corners
                // lie in a river rather than a lake.
                chunk.River[index] = chunk.Water[index] && adjacent >= 2;
                // The biome is sampled at the cell's low corner.
                chunk.Biomes[index] = ComputeBiome(originX + cellX, originZ + cellZ, fields);
            }
        }

        // Each chunk holds four depot regions.
        for (var sub = 0; sub < 4; sub += 1)
        {
            // Bit 0 of sub selects the region column and bit 1 selects the row, giving a 2 by 2
            // grid of regions.
            GenerateRegionDepots(chunk, chunkX * 2 + (sub & 1), chunkZ * 2 + (sub >> 1));
        }
        return chunk;
    }

    /// <summary>
    /// Combines Land with water. Before version 7, rivers come from a warped noise channel. Lake
    /// noise floods ground above a level set by moisture and elevation, and from version 6 lakes
    /// skip mountains. From version 7, river segments and river-end lakes take over the river term.
    /// The point counts as river when the river depth is positive and at least the lake depth.
    /// </summary>
    private static long ComputeHeight(int x, int z, Fields fields, out long waterRise, out bool isRiver)
    {
        waterRise = 0;
        isRiver = false;
        var fade = StartFade(x, z);
        // Inside the start area, the height and water rise stay zero.
        if (fade == 0) return 0;
        var version = fields.Terrain.GeneratorVersion;
        var ridged = version >= 6;
        var v7 = version >= 7;

        var land = Land(x, z, fields, out var nearMountain, out var elevation, out var moisture, out _, out var mountain);

        var river = 0L;
        var mask = fields.RiverMask.Sample(x, z);
        if (mask > 24_000 && !v7)
        {
            // Warping the river's own lookup bends it into snakes, and only where the mask is
            // already high, which is the same ground that is forced down.
            var rx = x + (fields.RiverWarpX.Sample(x, z) - 32_768) / 128;
            var rz = z + (fields.RiverWarpZ.Sample(x, z) - 32_768) / 128;
            var near = Math.Abs(fields.River.Sample(rx, rz) - 32_768);
            // Channel and bank widths are measured in noise units away from the noise midpoint,
            // not in cells; channel runs from 20 to 110 as the mask strengthens.
            var strength = Math.Min(65_536, (mask - 24_000) * 8);
            var channel = 90 * strength / 65_536 + 20;
            var half = channel * 5 / 2;
            if (near < half) river = near <= channel ? WaterDepth : WaterDepth * (half - near) / (half - channel);
        }
        var v7River = river;

        var lake = fields.Lake.Sample(x, z);
        // Wetter ground lowers the lake level and high elevation raises it. Moisture 44,768 and
        // elevation 42,768 give 50,000 - 4,000 + 5,000 = 51,000.
        var lakeLevel = 50_000 - (moisture - 32_768) / 3 + Math.Max(0, elevation - 32_768) / 2;
        var lakeDepth = 0L;
        if (lake > lakeLevel && (!ridged || mountain < 20_000))
        {
            // Depth ramps to full over 1,200 noise units above the level.
            lakeDepth = Math.Min(WaterDepth, (lake - lakeLevel) * WaterDepth / 1_200);
            river = Math.Max(river, lakeDepth);
        }

        var v7Rise = 0L;
        if (v7)
        {
            v7River = fields.Terrain.RiverAt(x, z, out v7Rise) * WaterDepth / 65_536;
            var v7Lake = fields.Terrain.RiverLakeAt(x, z, fields) * WaterDepth / 65_536;
            if (v7Lake > lakeDepth) lakeDepth = v7Lake;
            river = Math.Max(v7River, lakeDepth);
        }
        isRiver = v7River > 0 && v7River >= lakeDepth;

        var rise = 0L;
        if (v7)
        {
            rise = isRiver ? v7Rise * fade / 65_536 : 0;
        }
        else if (ridged && isRiver)
        {
            // The water level rises with the valley field and the nearness of mountains, and
            // fades out where the lake noise approaches its level.
            rise = fields.Valley.Sample(x, z) * 30_000 / 65_536 + nearMountain * 120_000 / 65_536;
            // The stretch is zero once the lake noise reaches its level and full when the noise is
            // 4,000 below it.
            var stretch = Math.Max(0L, Math.Min(65_536, (long)(lakeLevel - lake) * 65_536 / 4_000));
            rise = rise * stretch / 65_536 * fade / 65_536;
        }
        waterRise = rise;
        // Flooded ground sits a bank below its own level, so even the deepest reach of a river is
        // still a visible drop to either side, and the rise takes that offset back out.
        var height = land * (WaterDepth - river) / WaterDepth + (rise - WaterDepth) * river / WaterDepth;
        height = height * fade / 65_536;
        return Math.Abs(height) < FlatTolerance ? 0 : height;
    }

    // The broad terrain without water: hills from the elevation field plus the mountain ranges.
    // Where two ranges overlap, their heights add up.
    private static long Land(int x, int z, Fields fields, out long nearMountain, out int elevation, out int moisture, out long hill, out long mountain)
    {
        var ridged = fields.Terrain.GeneratorVersion >= 6;
        var v7 = fields.Terrain.GeneratorVersion >= 7;
        var highland = fields.Highland.Sample(x, z);
        moisture = fields.Moisture.Sample(x, z);
        elevation = fields.Elevation.Sample(x, z);
        // High or wet ground lowers the threshold, and highland above 40,000 steepens the slope.
        // Highland 56,000 gives threshold 38,000 - 11,616 and scale 2 + 2 = 4.
        var threshold = 38_000 - (highland - 32_768) / 2 - Math.Max(0, moisture - 40_000) / 4;
        var scale = 2 + Math.Max(0, highland - 40_000) / 8_000;
        hill = Math.Max(0, elevation - threshold) * scale;
        mountain = 0;
        nearMountain = 0;
        if (ridged)
        {
            foreach (var (mx, mz, radius, peak) in fields.Terrain._mountains)
            {
                var distSq = (x - mx) * (x - mx) + (z - mz) * (z - mz);
                var radiusSq = radius * radius;
                if (v7)
                {
                    // The outline is jagged rather than round; a noise lattice decides how far
                    // out it reaches in each direction.
                    var reach = 45_000 + fields.MountainOutline.Sample(x, z) / 2;
                    // The outline fraction of radius squared varies with the noise, so each
                    // direction reaches a different distance.
                    var outerSq = Math.Max(1, radiusSq * reach / 65_536);
                    if (distSq >= outerSq) continue;
                    // Near runs from 65,536 at the centre to 0 at the outline; squaring it gives a
                    // smooth falloff.
                    var near = 65_536 - distSq * 65_536 / outerSq;
                    var falloff = near * near / 65_536;
                    // Banded facets across the slope, then the ridged sharpness on top, so the
                    // face alternates between chalky bands and hard ridges rather than being one
                    // uniform texture.
                    var facets = 65_536L - Math.Abs(fields.MountainRidge.Sample(x, z) - 32_768) * 2;
                    facets = facets * facets / 65_536;
                    var rough = fields.MountainRough.Sample(x, z);
                    var sharpness = 30_000 + facets * 52_000 / 65_536 + rough * 12_000 / 65_536;
                    // The weight grows from 20,000 at the edge to 65,536 at the centre. Near the
                    // edge, sharpness is therefore pulled mostly toward 65,536 (no change), and at
                    // the peak the facet sharpness applies in full.
                    var weight = 20_000 + near * 45_536 / 65_536;
                    sharpness = (65_536 * (65_536 - weight) + sharpness * weight) / 65_536;
                    mountain += peak * falloff / 65_536 * sharpness / 65_536;
                    nearMountain = Math.Max(nearMountain, near);
                    continue;
                }
                if (distSq >= radiusSq) continue;
                var prominence = 65_536 - distSq * 65_536 / radiusSq;
                var cone = prominence * prominence / 65_536;
                var coneSharpness = 49_152 + fields.MountainRough.Sample(x, z) / 2;
                mountain += peak * cone / 65_536 * coneSharpness / 65_536;
                // Proximity stays linear rather than squared like the cone.
                nearMountain = Math.Max(nearMountain, prominence);
            }
        }
        return hill + mountain;
    }

    // Terrain is flat within the start area and fades in to full strength by StartFadeEnd.
    private static long StartFade(int x, int z)
    {
        var start = (long)x * x + (long)z * z;
        if (start <= (long)StartAreaRadius * StartAreaRadius) return 0;
        if (start >= (long)StartFadeEnd * StartFadeEnd) return 65_536;
        return (start - (long)StartAreaRadius * StartAreaRadius) * 65_536 /
               ((long)StartFadeEnd * StartFadeEnd - (long)StartAreaRadius * StartAreaRadius);
    }

    /// <summary>
    /// Checks run in order, so highland overrides moisture; the remaining thresholds split wetland,
    /// forest, meadow and dry.
    /// </summary>
    private static Biome ComputeBiome(int x, int z, Fields fields)
    {
        var highland = fields.Highland.Sample(x, z);
        var moisture = fields.Moisture.Sample(x, z);
        if (highland > 46_000) return Biome.Highland;
        if (moisture > 50_000) return Biome.Wetland;
        if (moisture > 40_000) return Biome.Forest;
        if (moisture >= 24_000) return Biome.Meadow;
        return Biome.Dry;
    }

    /// <summary>
    /// Places up to two depots in one region and paints them into the chunk. The generator is
    /// seeded from hashes of the region coordinates, so a region's depots do not depend on
    /// generation order or cache clears.
    /// </summary>
    private void GenerateRegionDepots(MapChunk chunk, int regionX, int regionZ)
    {
        var originX = regionX * MapChunk.RegionSize;
        var originZ = regionZ * MapChunk.RegionSize;
        if (NearStart(originX, originZ)) return;
        if (originX < -HalfSize || originZ < -HalfSize || originX >= HalfSize || originZ >= HalfSize) return;
        var random = new Pcg32(unchecked((ulong)IntNoise.Hash(regionX, regionZ, _depotSeed) << 32)
                               | IntNoise.Hash(regionZ, regionX, _depotSeed), 54);
        var roll = random.Range(0, 100);
        // From version 3 a region holds one depot 10% of the time; earlier versions give none 30%,
        // one 48% and two 22% of the time.
        var count = GeneratorVersion >= 3
            ? (roll < 90 ? 0 : 1)
            : (roll < 30 ? 0 : (roll < 78 ? 1 : 2));
        // The Chebyshev distance of the region origin, which PickRichness uses to favour richer
        // outer depots.
        var distance = Math.Max(Math.Abs((long)originX), Math.Abs((long)originZ));
        for (var n = 0; n < count; n += 1)
        {
            var centre = new GridPos(originX + random.Range(6, 26), originZ + random.Range(6, 26));
            var type = PickResource(random);
            var richness = PickRichness(random, distance);
            var radius = random.Range(1, 5);
            var id = RegionDepotId(regionX, regionZ, n);
            var depot = new Depot(id, type, richness, centre);
            Paint(chunk, depot, radius, random);
            // A big radius over sloping ground can paint only a couple of cells, and such a
            // small deposit is not worth indexing.
            if (depot.CellCount >= 3)
            {
                chunk.Depots.Add(id, depot);
                chunk.DepotList.Add(depot);
            }
            else
            {
                // Paint has already consumed its random draws, so the rest of the sequence is the
                // same whether or not the depot is kept.
                Unpaint(chunk, depot, radius);
            }
        }
    }

    /// <summary>
    /// Claims free, dry, flat cells within a ragged disc. Each cell's rim is scaled by 60 to 105
    /// percent. With radius 2 (rimSq 6), a cell at distance squared 4 is kept only when the roll is
    /// at least 67. The roll is drawn only after the cheaper checks pass, so the sequence depends
    /// on the terrain.
    /// </summary>
    private void Paint(MapChunk chunk, Depot depot, int radius, Pcg32 random)
    {
        var rimSq = (long)radius * radius + radius;
        for (var z = depot.Centre.Z - radius; z <= depot.Centre.Z + radius; z += 1)
        {
            for (var x = depot.Centre.X - radius; x <= depot.Centre.X + radius; x += 1)
            {
                var index = chunk.CellIndex(x, z);
                if (chunk.DepotIds[index] != 0 || chunk.Water[index] || !FlatInChunk(chunk, x, z)) continue;
                var fromCentre = (long)(x - depot.Centre.X) * (x - depot.Centre.X)
                                 + (long)(z - depot.Centre.Z) * (z - depot.Centre.Z);
                if (fromCentre != 0 && fromCentre > rimSq * random.Range(60, 106) / 100) continue;
                chunk.DepotIds[index] = depot.Id;
                depot.CellCount += 1;
            }
        }
    }

    /// <summary>
    /// Clears only cells holding this depot's id, leaving cells claimed by earlier depots
    /// untouched.
    /// </summary>
    private static void Unpaint(MapChunk chunk, Depot depot, int radius)
    {
        for (var z = depot.Centre.Z - radius; z <= depot.Centre.Z + radius; z += 1)
        {
            for (var x = depot.Centre.X - radius; x <= depot.Centre.X + radius; x += 1)
            {
                var index = chunk.CellIndex(x, z);
                if (chunk.DepotIds[index] == depot.Id) chunk.DepotIds[index] = 0;
            }
        }
    }

    /// <summary>
    /// Zero corners come from ComputeHeight's snap, so flat means within FlatTolerance of zero
    /// after fading, or inside the start area.
    /// </summary>
    private static bool FlatInChunk(MapChunk chunk, int x, int z) =>
        // A cell is flat only if all four of its corner heights are zero.
        chunk.Height(x, z) == 0 && chunk.Height(x + 1, z) == 0 && chunk.Height(x, z + 1) == 0 && chunk.Height(x + 1, z + 1) == 0;

    /// <summary>
    /// Clamps 0 into the region's span on each axis to find its point nearest the origin. For rx0 =
    /// -64 with the span ending at -33, nx = -33; for rx0 = 50, nx = 50. The region is near if that
    /// point lies within 44 cells.
    /// </summary>
    private static bool NearStart(int rx0, int rz0)
    {
        var nx = Math.Max(rx0, Math.Min(0, rx0 + MapChunk.RegionSize - 1));
        var nz = Math.Max(rz0, Math.Min(0, rz0 + MapChunk.RegionSize - 1));
        return (long)nx * nx + (long)nz * nz < 44 * 44;
    }

    /// <summary>
    /// Region indices are shifted by halfRegions to be non-negative, and each region gets 4 id
    /// slots. Ids start at 16, above the start depot ids 1 to 6.
    /// </summary>
    private int RegionDepotId(int regionX, int regionZ, int index)
    {
        var perRow = HalfSize * 2 / MapChunk.RegionSize;
        var halfRegions = HalfSize / MapChunk.RegionSize;
        return 16 + (((regionZ + halfRegions) * perRow + (regionX + halfRegions)) * 4) + index;
    }

    /// <summary>
    /// From version 5, rare resources take 16 percent: 6 Bauxite, 5 LithiaBrine, 3 GeothermalVent
    /// and 2 Iridium. From version 4, a further 12 percent of the remaining rolls become oil before
    /// the weighted table is used.
    /// </summary>
    private ItemType PickResource(Pcg32 random)
    {
        if (GeneratorVersion >= 5)
        {
            // Rare resources are rolled first.
            var rare = random.Range(0, 100);
            if (rare < 16)
            {
                return rare < 6 ? ItemType.Bauxite
                    : rare < 11 ? ItemType.LithiaBrine
                    : rare < 14 ? ItemType.GeothermalVent
                    : ItemType.Iridium;
            }
        }
        if (GeneratorVersion >= 4 && random.Range(0, 100) < 12) return ItemType.CrudeHydrocarbons;
        var pick = random.Range(0, 100);
        for (var n = 0; n < Resources.Length; n += 1)
        {
            if (pick < ResourceWeights[n]) return Resources[n];
            pick -= ResourceWeights[n];
        }
        return Resources[0];
    }

    /// <summary>
    /// Beyond 1,000 cells the split is 35 thin, 40 rich and 25 motherlode; closer in it is 50, 35
    /// and 15.
    /// </summary>
    private static DepotRichness PickRichness(Pcg32 random, long distance)
    {
        var roll = random.Range(0, 100);
        var thin = distance > 1_000 ? 35 : 50;
        var motherlode = distance > 1_000 ? 75 : 85;
        if (roll < thin) return DepotRichness.Thin;
        return roll < motherlode ? DepotRichness.Rich : DepotRichness.Motherlode;
    }

    /// <summary>
    /// Spreads one Rich depot per start resource evenly around the origin with up to 20 degrees of
    /// jitter, numbering them from 1. A cell already claimed keeps its first depot.
    /// </summary>
    private void CreateStartDepots()
    {
        var random = new Pcg32(IntNoise.Derive(Seed, 10), 54);
        var startGroup = GeneratorVersion >= 4 ? StartResourcesWithOil : Resources;
        for (var n = 0; n < startGroup.Length; n += 1)
        {
            var centre = PointOnRing(n * 360 / startGroup.Length + random.Range(-20, 20), random.Range(10, 18));
            var depot = new Depot(n + 1, startGroup[n], DepotRichness.Rich, centre);
            var radius = random.Range(2, 4);
            var radiusSq = (long)radius * radius + radius;
            for (var z = centre.Z - radius; z <= centre.Z + radius; z += 1)
            {
                for (var x = centre.X - radius; x <= centre.X + radius; x += 1)
                {
                    var cell = new GridPos(x, z);
                    if (_startDepotCells.ContainsKey(cell))
                    {
                        continue;
                    }
                    var fromCentre = (long)(x - centre.X) * (x - centre.X) + (long)(z - centre.Z) * (z - centre.Z);
                    if (fromCentre != 0 && fromCentre > radiusSq * random.Range(60, 106) / 100)
                    {
                        continue;
                    }
                    _startDepotCells.Add(cell, depot);
                    depot.CellCount += 1;
                }
            }
            _startDepots.Add(depot);
        }
    }

    /// <summary>
    /// Like the other Sample methods, this computes directly without touching the chunk cache.
    /// </summary>
    internal long SampleHeight(int x, int z, Fields fields) => ComputeHeight(x, z, fields, out _, out _);

    internal long SampleWaterRise(int x, int z, Fields fields)
    {
        ComputeHeight(x, z, fields, out var rise, out _);
        return rise;
    }
    internal Biome SampleBiome(int x, int z, Fields fields) => ComputeBiome(x, z, fields);
    // A caller sampling many points builds the fields once and passes them through.
    internal Fields CreateFields() => new(this);

    // Snaps the bearing to one of eight directions; diagonals are shortened so the ring stays
    // roughly round.
    private static GridPos PointOnRing(int degrees, int distance)
    {
        var slot = ((degrees % 360) + 360) % 360 / 45;
        var dx = slot is 0 or 1 or 7 ? 1 : slot is 3 or 4 or 5 ? -1 : 0;
        var dz = slot is 1 or 2 or 3 ? 1 : slot is 5 or 6 or 7 ? -1 : 0;
        var reach = dx != 0 && dz != 0 ? distance * 7 / 10 : distance;
        return new GridPos(dx * reach, dz * reach);
    }

    /// <summary>
    /// A straight river piece from A to B, with the water rise at each end and the channel
    /// half-width.
    /// </summary>
    private sealed class RiverSegment
    {
        public long Ax, Az, Bx, Bz, RiseA, RiseB, Half;
    }

    /// <summary>
    /// Holds one instance of each noise generator. Generate and PlaceRivers build a set per call
    /// and reuse it for every sample. Three fields use seeds 13 to 15 derived from the world seed,
    /// and MountainRough shares the mountain seed.
    /// </summary>
    internal sealed class Fields
    {
        public Fields(ProceduralTerrain terrain)
        {
            Terrain = terrain;
            MountainRidge = new NoiseFractal(64, 3, IntNoise.Derive(terrain.Seed, 13));
            MountainOutline = new NoiseLattice(128, IntNoise.Derive(terrain.Seed, 14));
            LakeEdge = new NoiseLattice(16, IntNoise.Derive(terrain.Seed, 15));
            MountainRough = new NoiseFractal(32, 3, terrain._mountainSeed);
            Valley = new NoiseLattice(2_048, terrain._valleySeed);
            Highland = new NoiseLattice(2_048, terrain._highlandSeed);
            Moisture = new NoiseLattice(2_048, terrain._moistureSeed);
            Elevation = new NoiseFractal(512, 4, terrain._elevationSeed);
            RiverMask = new NoiseLattice(4_096, terrain._riverMaskSeed);
            RiverWarpX = new NoiseFractal(512, 2, terrain._riverWarpXSeed);
            RiverWarpZ = new NoiseFractal(512, 2, terrain._riverWarpZSeed);
            River = new NoiseFractal(1_024, 3, terrain._riverSeed);
            Lake = new NoiseFractal(256, 3, terrain._lakeSeed);
        }

        public NoiseLattice Highland { get; }
        public NoiseLattice Moisture { get; }

        public NoiseFractal Elevation { get; }

        public NoiseLattice RiverMask { get; }
        public NoiseFractal RiverWarpX { get; }
        public NoiseFractal RiverWarpZ { get; }
        public NoiseFractal River { get; }
        public NoiseFractal Lake { get; }

        public ProceduralTerrain Terrain { get; }
        public NoiseFractal MountainRough { get; }
        public NoiseLattice Valley { get; }
        public NoiseFractal MountainRidge { get; }
        public NoiseLattice MountainOutline { get; }
        public NoiseLattice LakeEdge { get; }
    }
}

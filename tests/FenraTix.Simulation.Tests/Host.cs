using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation.Tests;

/// <summary>What a host does: a map from the generator, a world from the prototype set, commands
/// through Schedule and Step.</summary>
internal static class Host
{
    public const int Belt = 0, Crate = 1, Drill = 2, Kiln = 3, Shaper = 4, Splitter = 6, Merger = 7, Pylon = 8, RelayTower = 9,
        Boiler = 10, Pump = 11, RampUp = 12, RampDown = 13, Container = 14, Pipe = 15, Foundation = 17, Rig = 18,
        Wellhead = 19, Cracker = 20, Rail = 21, RailSignal = 22, Loading = 23, Unloading = 24, Locomotive = 25,
        Turbine = 26, Pad = 27, FreightArray = 28, SteamPlant = 29, Solar = 30, Battery = 31, Geothermal = 32, FusionCore = 33,
        BeltSensor = 34, StorageSensor = 35, Gate = 36, Sorter = 37, Recycler = 38;

    public static readonly IReadOnlyList<BuildingDefinition> Definitions = BuildingDefinitions.CreatePrototypeSet();

    public static BuildingDefinition Def(int id) => Definitions.First(d => d.Id == id);

    public static WorldMap NewMap(ulong seed = 42) =>
        WorldGenerator.Generate(WorldGenerator.DefaultHalfSize, seed, WorldGenerator.LatestVersion);

    public static SimWorld NewWorld(bool? power = null, bool matrix = false, WorldMap map = null) =>
        new(BuildingDefinitions.CreatePrototypeSet(), map ?? NewMap(), power, matrix);

    /// <summary>A stored (generator 1) map, flat and dry around the origin, for layouts that need
    /// water or a deposit of a given kind.</summary>
    public static WorldMap StoredMap() => WorldGenerator.Generate(64, 7, 1);

    public static Depot StartDepot(this SimWorld world, ItemType resource) =>
        world.Map.Depots.First(depot => depot.Resource == resource);

    /// <summary>Schedules the commands on the current tick and steps once.</summary>
    public static void Run(this SimWorld world, params SimCommand[] commands)
    {
        foreach (var command in commands) world.Schedule(world.Tick, command);
        world.Step();
    }

    /// <summary>Saves the world and loads it again, as a host restoring a save does.</summary>
    public static SimWorld RoundTrip(this SimWorld world)
    {
        using var stream = new MemoryStream();
        world.Save(stream);
        stream.Position = 0;
        return SimWorld.Load(BuildingDefinitions.CreatePrototypeSet(), stream);
    }

    public static void Steps(this SimWorld world, int count)
    {
        for (var i = 0; i < count; i++) world.Step();
    }

    public static PlaceBuildingCommand Place(int definition, int x, int z, Direction facing = Direction.North, int level = 0, int player = 1) =>
        new(player, definition, new GridPos(x, z), facing, level);

    public static GiveItemsCommand Give(ItemType type, int count, int player = 1) =>
        new(SimCommand.SystemPlayerId, player, type, count);

    public static MoveItemsCommand Put(int x, int z, ItemType type, int count, ContainerSection section = ContainerSection.Main, int player = 1) =>
        new(player, new GridPos(x, z), false, type, count, section);

    /// <summary>The first origin, row by row in a square around a cell, where a building may go.</summary>
    public static GridPos FirstFree(this SimWorld world, int definition, GridPos near, int radius)
    {
        for (var z = near.Z - radius; z <= near.Z + radius; z++)
        for (var x = near.X - radius; x <= near.X + radius; x++)
            if (world.CanPlace(Def(definition), new GridPos(x, z))) return new GridPos(x, z);
        throw new InvalidOperationException("No room near " + near);
    }

    public static ToggleCableCommand Cable(int ax, int az, int bx, int bz) => new(1, new GridPos(ax, az), new GridPos(bx, bz));

    public static ToggleSignalCableCommand Signal(int ax, int az, int bx, int bz) => new(1, new GridPos(ax, az), new GridPos(bx, bz));

    public static T At<T>(this SimWorld world, int x, int z, int level = 0) where T : class =>
        world.EntityAt(new GridPos(x, z), level) as T;
}

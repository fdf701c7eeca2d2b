// A host's part, and no more: build a map and a world, schedule the commands that set up a small
// factory, step it, and read back what it made.
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;

var map = WorldGenerator.Generate(WorldGenerator.DefaultHalfSize, 42UL, WorldGenerator.LatestVersion);
var definitions = BuildingDefinitions.CreatePrototypeSet();
var world = new SimWorld(definitions, map);
world.Error += message => Console.WriteLine(message);

// The drill stands centred on the Ferrite start depot, facing North; its port is the cell above its
// middle column, and two belts carry the ore from there into the Blast Kiln's input.
var ferrite = map.Depots.First(depot => depot.Resource == ItemType.Ferrite);
var drill = new GridPos(ferrite.Centre.X - 1, ferrite.Centre.Z - 1);
var kiln = new GridPos(drill.X + 1, drill.Z + 5);
var boiler = new GridPos(drill.X + 4, drill.Z);
var pump = new GridPos(boiler.X + 3, boiler.Z);

world.Schedule(0, new PlaceBuildingCommand(1, 2, drill, Direction.North));
world.Schedule(0, new PlaceBuildingCommand(1, 0, new GridPos(drill.X + 1, drill.Z + 3), Direction.North));
world.Schedule(0, new PlaceBuildingCommand(1, 0, new GridPos(drill.X + 1, drill.Z + 4), Direction.North));
world.Schedule(0, new PlaceBuildingCommand(1, 3, kiln, Direction.North));
world.Schedule(0, new PlaceBuildingCommand(1, 10, boiler, Direction.North));
world.Schedule(0, new PlaceBuildingCommand(1, 11, pump, Direction.North));
world.Schedule(1, new ToggleCableCommand(1, boiler, kiln));
world.Schedule(1, new ToggleCableCommand(1, boiler, drill));
world.Schedule(1, new GiveItemsCommand(SimCommand.SystemPlayerId, 1, ItemType.AnthraciteCoal, 10));
world.Schedule(1, new MoveItemsCommand(1, boiler, false, ItemType.AnthraciteCoal, 10, ContainerSection.Main));

for (var tick = 0; tick < 3000; tick++) world.Step();

Console.WriteLine($"After {world.Tick} ticks:");
foreach (var type in new[] { ItemType.Ferrite, ItemType.CastIron, ItemType.AnthraciteCoal })
    Console.WriteLine($"  {type}: produced {world.Stats.Produced(type)}, consumed {world.Stats.Consumed(type)}");
foreach (var entity in world.Entities)
{
    var reason = StatusReason.None;
    MachineStatus? status = entity switch
    {
        DrillEntity d => d.GetStatus(world, out reason),
        CrafterEntity c => c.GetStatus(world, out reason),
        StokerBoilerEntity b => b.GetStatus(out reason),
        WellPumpEntity p => p.GetStatus(out reason),
        _ => null
    };
    if (status != null) Console.WriteLine($"  {entity.Definition.Name} #{entity.Id}: {status} ({reason})");
}

var before = world.ComputeChecksum();
using var save = new MemoryStream();
world.Save(save);
save.Position = 0;
var loaded = SimWorld.Load(definitions, save);
var after = loaded.ComputeChecksum();
Console.WriteLine($"Checksum {before:X8} before saving, {after:X8} after loading: {(before == after ? "equal" : "DIFFERENT")}");
return before == after && world.Stats.Produced(ItemType.CastIron) > 0 ? 0 : 1;

/*
 * Checks that saving and loading keep a world exact, and that the save header is read and checked.
 * Factory builds one running world with the Matrix on that uses every building kind, with cables,
 * signals, sorter filters, a contract and a train schedule. The first test round-trips this world
 * and steps both copies side by side, comparing checksums. The second test writes a small save and
 * reads its header back. It then patches single fields or truncates the bytes, checking that each
 * kind of bad save is refused with the expected exception.
 */
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class SaveTests
{
    /// <summary>A running world with the Matrix on and every kind of building at work.</summary>
    private static SimWorld Factory()
    {
        var world = NewWorld(matrix: true);
        // A scan at the geothermal vent's centre reveals depots around it; ScanTests shows that an
        // unrevealed depot refuses a building.
        var vent = world.Map.DepotsInChunk(-2, -7).First(d => d.Resource == ItemType.GeothermalVent);
        world.Run(new SetUnlimitedMaterialsCommand(0, 1, true), new SetPlayerNameCommand(0, 1, "Ada"), new ScanCommand(1, vent.Centre));
        // Nodes are numbered from 1 to Nodes.Count, and player 0 unlocks each of them.
        for (var node = 1; node <= BlueprintMatrix.Nodes.Count; node++) world.Run(new UnlockNodeCommand(0, node));
        foreach (var (type, count) in new[] { (ItemType.Ferrite, 300), (ItemType.AnthraciteCoal, 30), (ItemType.StructuralGirder, 200),
                     (ItemType.PressurizedFuel, 5), (ItemType.IridiumBillet, 2), (ItemType.Cuprite, 100) })
            world.Run(Give(type, count));

        world.Run(
            // Drill, belts, kiln, boiler and pump, with cables.
            Place(Drill, 6, -8), Place(Belt, 7, -5), Place(Belt, 7, -4), Place(Kiln, 7, -3), Place(Boiler, 0, 0), Place(Pump, 3, 1),
            // A splitter, a sorter and a merger, each fed from a container.
            Place(Container, -10, 0), Place(Belt, -10, 2), Place(Splitter, -10, 3), Place(Belt, -11, 3, Direction.West),
            Place(Belt, -10, 4), Place(Belt, -9, 3, Direction.East),
            Place(Container, -20, 0), Place(Belt, -20, 2), Place(Sorter, -20, 3), Place(Belt, -21, 3, Direction.West), Place(Belt, -20, 4),
            Place(Container, -30, 1), Place(Container, -32, 2, Direction.East), Place(Merger, -30, 3), Place(Container, -30, 4),
            // Ramps, poles, pipes, a foundation with a crate on it, the rig and the recycler.
            Place(RampUp, 20, 10), Place(Belt, 20, 11, level: 1), Place(RampDown, 20, 12), Place(Pylon, 0, 5), Place(RelayTower, 3, 5),
            Place(Wellhead, 6, -12), Place(Pipe, 8, -12), Place(Pipe, 9, -12), Place(Cracker, 10, -12), Place(16, 12, -14),
            Place(Foundation, 20, 0, level: 1), Place(Rig, 15, 0), Place(Recycler, 18, 5), Place(Crate, 25, 10),
            // Trains.
            Place(Loading, 0, 21), Place(Unloading, 9, 21),
            // Contracts, the freight array and the generators.
            Place(Container, 0, -27), Place(Pad, 0, -25), Place(Container, 10, 23), Place(FreightArray, 10, 25),
            Place(SteamPlant, -5, -20), Place(Pump, -2, -20), Place(FusionCore, -15, -22), Place(Pump, -10, -22),
            Place(Solar, 25, -5), Place(Battery, 28, -5), Place(Turbine, -1328, 15), Place(Geothermal, -84, -445),
            // Signal logic.
            Place(StorageSensor, 26, 9, Direction.North), Place(BeltSensor, 6, -4, Direction.East), Place(Gate, 27, 7),
            Place(Shaper, 30, 0), Place(5, 33, 0));
        // Eleven rail cells run from x = 0 to 10 along z = 20, with a rail signal at x = 5.
        for (var x = 0; x <= 10; x++) world.Run(Place(x == 5 ? RailSignal : Rail, x, 20));
        // The second crate at (20, 0) goes on the foundation at level 1; the locomotives sit on
        // the rail at x = 0 and x = 8.
        world.Run(Place(Crate, 20, 0, level: 1), Place(Locomotive, 0, 20), Place(Locomotive, 8, 20));

        // The loading station is read as a crate entity, and its Id is used in the train schedule
        // below.
        var loading = world.At<CrateEntity>(0, 21);
        world.Run(Cable(0, 0, 6, -8), Cable(0, 0, 7, -3), Cable(0, 5, 3, 5), Cable(25, -5, 28, -5), Cable(25, -5, 15, 0), Cable(-5, -20, -15, -22),
            Put(0, 0, ItemType.AnthraciteCoal, 10), Put(-5, -20, ItemType.PressurizedFuel, 5), Put(-15, -22, ItemType.IridiumBillet, 2),
            Put(-10, 0, ItemType.Ferrite, 50), Put(-20, 0, ItemType.Ferrite, 20), Put(-20, 0, ItemType.Cuprite, 20),
            Put(-30, 1, ItemType.Ferrite, 20), Put(-32, 2, ItemType.Cuprite, 20), Put(0, 21, ItemType.Ferrite, 40),
            Put(10, 23, ItemType.StructuralGirder, 100), Put(15, 0, ItemType.StructuralGirder, 50), Put(18, 5, ItemType.StructuralGirder, 50),
            Put(20, 0, ItemType.Ferrite, 30), Put(25, 10, ItemType.Cuprite, 20), Put(7, -3, ItemType.Ferrite, 20),
            new SetSorterFilterCommand(1, new GridPos(-20, 3), 0, (int)ItemType.Cuprite),
            new SetSorterFilterCommand(1, new GridPos(-20, 3), 1, SplitterEntity.EverythingElse),
            new SetLogicGateCommand(1, new GridPos(27, 7), LogicMode.Greater, 10),
            Signal(26, 9, 27, 7), Signal(27, 7, 18, 5), Signal(6, -4, 7, -3), new ChooseContractCommand(1, 0));
        // The train at (0, 20) is scheduled to the loading station and then the unloading station
        // at (9, 21).
        var loco = world.Entities.OfType<TrainEntity>().First(t => t.Origin == new GridPos(0, 20));
        world.Run(new SetTrainScheduleCommand(1, loco.Id, new[] { loading.Id, world.At<CrateEntity>(9, 21).Id }));
        return world;
    }

    [Fact]
    public void ALoadedWorldStepsOnExactlyLikeTheOriginal()
    {
        var world = Factory();
        // Every BuildingKind value must appear among the entities, so a kind of building left out
        // of Factory fails this check.
        Assert.Empty(Enum.GetValues<BuildingKind>().Except(world.Entities.Select(e => e.Definition.Kind)));
        world.Steps(300);
        // A command scheduled five ticks ahead is still pending at save time, so loading must keep
        // the command queue. The crate found at (30, 30) later shows that it ran in the loaded
        // world.
        world.Schedule(world.Tick + 5, Place(Crate, 30, 30));

        var loaded = world.RoundTrip();
        Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
        Assert.Equal(world.Tick, loaded.Tick);
        Assert.True(loaded.MatrixEnabled);
        Assert.Equal("Ada", loaded.PlayerName(1));
        // Six rounds of 100 ticks each, with checksums compared after every round, so a divergence
        // shows close to where it starts.
        for (var step = 0; step < 6; step++)
        {
            world.Steps(100);
            loaded.Steps(100);
            Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
        }
        Assert.NotNull(loaded.At<CrateEntity>(30, 30));
        // These checks rule out a world that does nothing: cast iron must be made and credits and
        // telemetry earned, or equal checksums would prove little.
        Assert.True(world.Stats.Produced(ItemType.CastIron) > 0);
        Assert.True(world.Credits > 0 && world.Telemetry > 0);
        Assert.Equal(world.Stats.Produced(ItemType.CastIron), loaded.Stats.Produced(ItemType.CastIron));
    }

    [Fact]
    public void TheHeaderDescribesASaveAndBadSavesAreRefused()
    {
        var world = NewWorld();
        world.Steps(7);
        using var stream = new MemoryStream();
        world.Save(stream);
        var bytes = stream.ToArray();

        // The header is read without loading the world; 42 is the seed NewWorld uses and 7 the
        // tick after seven steps.
        SimWorld.ReadSaveHeader(new MemoryStream(bytes), out var halfSize, out var seed, out var tick);
        Assert.Equal((world.Map.HalfSize, 42UL, 7L), (halfSize, seed, tick));

        // Loads a copy of the save with value written as a four-byte int at offset, leaving the
        // original bytes untouched for the next patch.
        SimWorld LoadPatched(int offset, int value)
        {
            var copy = (byte[])bytes.Clone();
            BitConverter.GetBytes(value).CopyTo(copy, offset);
            return SimWorld.Load(Definitions, new MemoryStream(copy));
        }
        // Offset 0 holds the magic and offset 4 the format version. A zeroed magic is "Not a"
        // save, format 16 is newer than this build reads, and format 0 is too old.
        Assert.Contains("Not a", Assert.Throws<InvalidDataException>(() => LoadPatched(0, 0)).Message);
        Assert.Contains("newer", Assert.Throws<InvalidDataException>(() => LoadPatched(4, 16)).Message);
        Assert.Contains("too old", Assert.Throws<InvalidDataException>(() => LoadPatched(4, 0)).Message);
        // The generator version follows the magic, format, half size, seed and tick.
        Assert.Throws<InvalidDataException>(() => LoadPatched(4 + 4 + 4 + 8 + 8, 99));
        // Cutting the save to its first 40 bytes makes reading run off the end of the stream.
        Assert.Throws<EndOfStreamException>(() => SimWorld.Load(Definitions, new MemoryStream(bytes, 0, 40)));
        // A save naming a building this game does not define.
        world.Run(Place(Crate, 0, 0));
        using var withCrate = new MemoryStream();
        world.Save(withCrate);
        // Loading with the Crate definition taken out of the list fails, because the saved crate
        // names a definition the list lacks.
        Assert.Throws<InvalidDataException>(() => SimWorld.Load(Definitions.Where(d => d.Id != Crate).ToList(), new MemoryStream(withCrate.ToArray())));
    }
}

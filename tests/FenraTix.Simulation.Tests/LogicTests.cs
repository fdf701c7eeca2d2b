/*
 * Tests the signal logic layer. Storage and belt sensors read a count from the building beside
 * them, logic gates combine sensor values, and signal cables carry a value into a switchable
 * building to turn it on or off. Each test builds a world through the shared Host helpers, issues
 * commands with Run and advances ticks with Steps. Sensors and gates are both read as LogicEntity,
 * and their Value already reflects a command when Run returns, with no tick in between.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class LogicTests
{
    [Fact]
    public void StorageSensorReadsTheTrainOnItsCell()
    {
        var world = NewWorld();
        // The storage sensor at (0,-1) sits beside the rail cell (0,0), where the locomotive will
        // stand, and the gate at (2,-1) only serves as a cable target.
        world.Run(Place(Rail, 0, 0), Place(Rail, 1, 0), Place(Loading, 0, 1), Give(ItemType.Ferrite, 100),
            Place(StorageSensor, 0, -1), Place(Gate, 2, -1));
        // The locomotive and the filling of the loading crate at (0,1) go in one batch, before the
        // train gets a schedule.
        world.Run(Place(Locomotive, 0, 0), Put(0, 1, ItemType.Ferrite, 100),
            new ToggleSignalCableCommand(1, new GridPos(0, -1), new GridPos(2, -1)));
        var train = world.Entities.OfType<TrainEntity>().Single();
        // A schedule with a single stop, the crate at (0,1), makes the train load the 100 Ferrite
        // from it within the 40 ticks that follow.
        world.Run(new SetTrainScheduleCommand(1, train.Id, new[] { world.At<CrateEntity>(0, 1).Id }));
        world.Steps(40);

        Assert.Equal(100, train.Cargo.CountOf(ItemType.Ferrite));
        // The sensor's value equals the train's cargo count, so a storage sensor beside a rail
        // cell reads the train standing there.
        Assert.Equal(100, world.At<LogicEntity>(0, -1).Value);
    }


    [Fact]
    public void ASensorSwitchesADrillThroughAGate()
    {
        var world = NewWorld(power: false);
        var depot = world.StartDepot(ItemType.Ferrite);
        var drill = new GridPos(depot.Centre.X - 1, depot.Centre.Z - 1);
        // A storage sensor watching an empty crate, through a Not gate, runs the drill while the crate is empty.
        world.Run(Place(Drill, drill.X, drill.Z), Place(Crate, 0, 0), Place(StorageSensor, 0, -1), Place(Gate, 2, -2),
            Give(ItemType.CastIron, 5));
        // The chain is sensor → gate → drill, and the gate is set to Not with threshold 0. The
        // empty crate reads 0, Not turns that into 1, and the drill stays enabled.
        world.Run(Signal(0, -1, 2, -2), Signal(2, -2, drill.X, drill.Z), new SetLogicGateCommand(1, new GridPos(2, -2), LogicMode.Not, 0));
        world.Steps(120);
        // 120 ticks give 2 Ferrite, the same 60-ticks-per-item rate MiningTests checks on a start
        // depot.
        Assert.Equal(2, world.Stats.Produced(ItemType.Ferrite));
        Assert.True(world.DrillOn(depot).LogicEnabled);

        // Putting 5 CastIron into the crate changes the sensor and the gate in the same Run: the
        // sensor reads 5 and Not turns it into 0.
        world.Run(Put(0, 0, ItemType.CastIron, 5));
        Assert.Equal(5, world.At<LogicEntity>(0, -1).Value);
        Assert.Equal(0, world.At<LogicEntity>(2, -2).Value);
        world.Steps(120);
        // With the gate at 0 the drill is disabled, and after another 120 ticks its count stays at
        // the 2 items made earlier.
        Assert.False(world.DrillOn(depot).LogicEnabled);
        Assert.Equal(2, world.Stats.Produced(ItemType.Ferrite));

        // Cutting the cable into the drill lets it run again.
        world.Run(Signal(drill.X, drill.Z, 2, -2), Signal(2, -2, drill.X, drill.Z));
        // The first toggle starts at the drill, which is not a valid start for a signal cable. The
        // second toggle removes the gate-to-drill cable, which leaves only the sensor-to-gate
        // cable.
        Assert.Single(world.SignalCables);
        // With no cable into it, the drill counts as enabled again at once.
        Assert.True(world.DrillOn(depot).LogicEnabled);
    }

    [Fact]
    public void GateModesCompareTheirInputs()
    {
        var world = NewWorld(power: false);
        // Two storage sensors, one on a crate holding 5 and one on an empty crate, both into one gate.
        world.Run(Place(Crate, 0, 0), Place(Crate, 2, 0), Place(StorageSensor, 0, -1), Place(StorageSensor, 2, -1),
            Place(Gate, 1, -3), Give(ItemType.Ferrite, 5));
        // The crate at (0,0) gets the 5 Ferrite and the crate at (2,0) stays empty, so the gate's
        // inputs are 5 and 0.
        world.Run(Signal(0, -1, 1, -3), Signal(2, -1, 1, -3), Put(0, 0, ItemType.Ferrite, 5));
        var gate = world.At<LogicEntity>(1, -3);
        // Sets the mode and threshold, then reads Value right away, so each assertion checks one
        // mode and threshold pair against the fixed inputs 5 and 0.
        int Value(LogicMode mode, int threshold)
        {
            world.Run(new SetLogicGateCommand(1, new GridPos(1, -3), mode, threshold));
            return gate.Value;
        }
        Assert.Equal(LogicMode.Or, gate.Mode);
        // Or gives 1 because one input is nonzero, while And gives 0 because the second input is
        // 0.
        Assert.Equal(1, Value(LogicMode.Or, 0));
        Assert.Equal(0, Value(LogicMode.And, 0));
        // Not reads only its first input.
        Assert.Equal(0, Value(LogicMode.Not, 0));
        // The compared value is 5 here. Greater and Less are strict (5 > 4 holds, 5 > 5 does not),
        // and Equal matches 5 exactly.
        Assert.Equal(1, Value(LogicMode.Greater, 4));
        Assert.Equal(0, Value(LogicMode.Greater, 5));
        Assert.Equal(1, Value(LogicMode.Less, 6));
        Assert.Equal(0, Value(LogicMode.Less, 5));
        Assert.Equal(1, Value(LogicMode.Equal, 5));
        Assert.Equal(0, Value(LogicMode.Equal, 4));
        world.Run(Give(ItemType.Ferrite, 1));
        world.Run(Put(2, 0, ItemType.Ferrite, 1));
        // One Ferrite in the second crate makes both inputs nonzero, so And becomes 1.
        Assert.Equal(1, Value(LogicMode.And, 0));
        // A sensor cannot be set like a gate.
        world.Run(new SetLogicGateCommand(1, new GridPos(0, -1), LogicMode.And, 9));
        // The sensor keeps its Or mode, so SetLogicGateCommand aimed at a sensor's cell changes
        // nothing.
        Assert.Equal(LogicMode.Or, world.At<LogicEntity>(0, -1).Mode);
    }

    [Fact]
    public void SignalCablesRunFromLogicToSwitchableBuildingsWithinReach()
    {
        var world = NewWorld(power: false);
        // The gate at (12,16) lies exactly 20 cells from the sensor in a straight line (a 12-16-20
        // triangle), and the one at (13,16) lies about 20.6 cells away, just past the limit.
        world.Run(Place(BeltSensor, 0, 0), Place(Gate, 12, 16), Place(Gate, 13, 16), Place(Crate, 0, 3), Place(Kiln, 0, 5),
            Place(Container, 5, 0), Place(Belt, 0, 1, Direction.South));
        var sensor = world.At<LogicEntity>(0, 0);
        Assert.Null(SimWorld.SignalProblem(sensor, world.At<LogicEntity>(12, 16)));
        Assert.Equal("Too far: a signal cable is at most 20 cells.", SimWorld.SignalProblem(sensor, world.At<LogicEntity>(13, 16)));
        Assert.Equal("A signal cable starts at a sensor or a Logic Gate.", SimWorld.SignalProblem(world.At<CrateEntity>(0, 3), sensor));
        Assert.Equal("A signal cable ends at a Logic Gate, a machine, a Drill, a Splitter or a Merger.",
            SimWorld.SignalProblem(sensor, world.At<CrateEntity>(0, 3)));
        Assert.Equal("Choose two different buildings.", SimWorld.SignalProblem(sensor, sensor));
        // Of the three toggles only the one to the kiln at (0,5) passes SignalProblem. The crate
        // cannot end a cable and the gate at (13,16) is too far.
        world.Run(Signal(0, 0, 0, 3), Signal(0, 0, 13, 16), Signal(0, 0, 0, 5));
        Assert.Equal(new[] { (sensor.Id, world.At<CrafterEntity>(0, 5).Id) }, world.SignalCables.Select(c => (c.From, c.To)));

        // A belt sensor counts the items on the belt in front of it.
        world.Run(Give(ItemType.Ferrite, 3));
        // Belts carry the container's items west along z = 2 and then south at x = 0 onto the belt
        // at (0,1), the one that was placed in front of the sensor.
        world.Run(Put(5, 0, ItemType.Ferrite, 3), Place(Belt, 5, 2, Direction.West), Place(Belt, 4, 2, Direction.West), Place(Belt, 3, 2, Direction.West),
            Place(Belt, 2, 2, Direction.West), Place(Belt, 1, 2, Direction.West), Place(Belt, 0, 2, Direction.South));
        world.Steps(300);
        Assert.Equal(3, world.At<ConveyorEntity>(0, 1).Items.Count);
        // After 300 ticks all 3 items sit on that belt, and the sensor reports 3.
        Assert.Equal(3, sensor.Value);
    }
}

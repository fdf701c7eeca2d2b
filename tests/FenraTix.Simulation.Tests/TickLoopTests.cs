/*
 * Tests the tick loop: scheduling commands for future ticks and the order commands run in within a
 * tick. It also covers the events raised as entities are added, removed or reshaped and as
 * commands fail, and the clock derived from the tick.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class TickLoopTests
{
    [Fact]
    public void ScheduleRefusesAPastTickAndStepRunsEachTicksCommandsByPlayer()
    {
        var world = NewWorld();
        world.Steps(2);
        // After two steps the world is at tick 2; tick 1 is in the past and refused, while tick 2
        // is still accepted below.
        Assert.Throws<ArgumentOutOfRangeException>(() => world.Schedule(1, Place(Crate, 0, 0)));
        world.Schedule(3, Place(Crate, 0, 0, player: 2));
        world.Schedule(3, Place(Crate, 0, 0, player: 1));
        world.Schedule(2, Place(Crate, 4, 4, player: 2));
        // This step runs only tick 2's command, placing the crate at (4, 4); the two commands for
        // tick 3 wait.
        world.Step();
        Assert.Equal(3, world.Tick);
        Assert.NotNull(world.At<CrateEntity>(4, 4));
        Assert.Null(world.At<CrateEntity>(0, 0));
        // Both tick-3 commands target (0, 0). Player 1's runs first although it was scheduled
        // second, so player 2's placement finds the cell taken.
        world.Step();
        Assert.Equal(1, world.At<CrateEntity>(0, 0).OwnerId);
    }

    [Fact]
    public void EventsReportAddedRemovedReshapedAndFailed()
    {
        var world = NewWorld();
        var added = new List<Entity>();
        var removed = new List<Entity>();
        var reshaped = new List<ConveyorEntity>();
        var errors = new List<string>();
        world.EntityAdded += added.Add;
        world.EntityRemoved += removed.Add;
        world.ConveyorShapeChanged += reshaped.Add;
        world.Error += errors.Add;

        world.Run(Place(Belt, 0, 1));
        var belt = world.At<ConveyorEntity>(0, 1);
        Assert.Equal(new Entity[] { belt }, added);
        Assert.Equal(ConveyorShape.Straight, belt.Shape);

        // A belt feeding it from the left (west, for a belt facing north) curves it.
        world.Run(Place(Belt, -1, 1, Direction.East));
        Assert.Equal(ConveyorShape.CurveFromLeft, belt.Shape);
        // Only the belt whose shape changed is reported, not the new feeding belt.
        Assert.Equal(new[] { belt }, reshaped);
        // Fed from behind as well, it straightens.
        world.Run(Place(Belt, 0, 0));
        Assert.Equal(ConveyorShape.Straight, belt.Shape);
        world.Run(new RemoveBuildingCommand(1, new GridPos(0, 0)));
        Assert.Equal(ConveyorShape.CurveFromLeft, belt.Shape);
        world.Run(new RemoveBuildingCommand(1, new GridPos(-1, 1)));
        Assert.Equal(ConveyorShape.Straight, belt.Shape);
        Assert.Equal(2, removed.Count);
        // Four reshapes in all: curved, straight, curved again once the rear belt goes, and
        // straight once the side belt goes.
        Assert.Equal(4, reshaped.Count);

        // A failing command is reported and the tick still runs.
        world.Run(Place(Rail, 5, 5));
        world.Run(Place(Locomotive, 5, 5));
        var train = world.Entities.OfType<TrainEntity>().Single();
        var tick = world.Tick;
        // The null schedule makes SetTrainScheduleCommand fail and its error names the command.
        // The crate command in the same Run still places, and the tick still advances by one.
        world.Run(new SetTrainScheduleCommand(1, train.Id, null), Place(Crate, 8, 8));
        Assert.Contains("SetTrainScheduleCommand", Assert.Single(errors));
        Assert.NotNull(world.At<CrateEntity>(8, 8));
        Assert.Equal(tick + 1, world.Tick);
    }

    [Fact]
    public void TimeOfDayAndDaylightFollowTheTick()
    {
        var world = NewWorld();
        // The day starts at 8:00, a third of the way round.
        Assert.Equal(333, world.TimeOfDayPermille);
        world.Steps(14400);
        // From 8:00 to noon is a sixth of a day (333 to 500 permille), and daylight is full at
        // noon.
        Assert.Equal(500, world.TimeOfDayPermille);
        Assert.Equal(1000, world.DaylightPermille);
        // Half a day past noon is midnight, where the time wraps to 0 and daylight is 0.
        world.Steps(SimWorld.DayTicks / 2);
        Assert.Equal(0, world.TimeOfDayPermille);
        Assert.Equal(0, world.DaylightPermille);
    }
}

/*
 * Runs trains on the short straight line built by Line. It covers loading and unloading cargo at
 * station crates, signals that hold a train while the block ahead is taken, and schedules that
 * drop anything that is not a station. Schedule turns station x positions into the ids of the
 * station crates and sets them in one command.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class TrainTests
{
    /// <summary>Rails from (0, 0) to (10, 0), a loading station north of the west end and an
    /// unloading station north of the east end, the second rail a signal when asked.</summary>
    private static SimWorld Line(bool signal = false)
    {
        var world = NewWorld(power: false);
        for (var x = 0; x <= 10; x++) world.Run(Place(signal && x == 5 ? RailSignal : Rail, x, 0));
        world.Run(Place(Loading, 0, 1), Place(Unloading, 9, 1), Place(Locomotive, 0, 0));
        return world;
    }

    private static void Schedule(SimWorld world, TrainEntity train, params int[] stationXs) =>
        world.Run(new SetTrainScheduleCommand(1, train.Id, stationXs.Select(x => world.At<CrateEntity>(x, 1).Id).ToArray()));

    [Fact]
    public void ATrainCarriesCargoFromTheLoadingToTheUnloadingStation()
    {
        var world = Line();
        var train = world.Entities.OfType<TrainEntity>().Single();
        world.Run(Give(ItemType.Ferrite, 40));
        world.Run(Put(0, 1, ItemType.Ferrite, 40));
        Schedule(world, train, 0, 9);
        // The train starts on the rail at (0, 0) beside the loading station, so it counts as at a
        // station right away.
        Assert.True(train.IsAtStation);
        world.Steps(10);
        // Within 10 ticks all 40 ferrite are loaded, and TargetIndex still 0 shows the train has
        // not moved on to its next stop.
        Assert.Equal(40, train.Cargo.CountOf(ItemType.Ferrite));
        Assert.Equal(0, train.TargetIndex);

        world.Steps(400);
        var unloading = world.At<CrateEntity>(9, 1);
        Assert.Equal(40, unloading.CountOf(ItemType.Ferrite));
        Assert.Equal(0, train.Cargo.Total);
        // Trail holds Cars + 1 cells; the train still occupies the last of them, and TrainAt finds
        // it at the first.
        Assert.Equal(TrainEntity.Cars + 1, train.Trail.Count);
        Assert.True(train.Occupies(train.Trail[^1]));
        Assert.NotNull(world.TrainAt(train.Trail[0]));
    }

    [Fact]
    public void ASignalHoldsATrainWhileTheBlockBeyondIsTaken()
    {
        var world = Line(signal: true);
        var train = world.Entities.OfType<TrainEntity>().Single();
        // The second locomotive at (8, 0) stands in the block past the signal at x = 5.
        world.Run(Place(Locomotive, 8, 0));
        Schedule(world, train, 9);
        world.Steps(200);
        Assert.True(train.IsWaiting);
        // The train stops at (4, 0), the rail cell just before the signal.
        Assert.Equal(new GridPos(4, 0), train.Trail[0]);

        // Once the blocking train is taken away the way is clear.
        world.Run(new RemoveBuildingCommand(1, new GridPos(8, 0)));
        Assert.Single(world.Entities.OfType<TrainEntity>());
        world.Steps(100);
        Assert.True(train.IsAtStation);
        Assert.Equal(new GridPos(9, 0), train.Trail[0]);
        // With the line clear, it reaches (9, 0) beside the unloading station, heading east.
        Assert.Equal(Direction.East, train.Heading);
    }

    [Fact]
    public void SchedulesKeepOnlyStationsAndATrainWithNoneStandsStill()
    {
        var world = Line();
        var train = world.Entities.OfType<TrainEntity>().Single();
        // A rail id, a station id and 999, an id the test expects to match no station; only the
        // station survives in the schedule.
        var crateAndRail = new[] { world.At<RailEntity>(3, 0).Id, world.At<CrateEntity>(9, 1).Id, 999 };
        world.Run(new SetTrainScheduleCommand(1, train.Id, crateAndRail));
        Assert.Equal(new[] { world.At<CrateEntity>(9, 1).Id }, train.Schedule);
        // With an empty schedule the train holds still: after 50 ticks its head and Progress are
        // unchanged.
        world.Run(new SetTrainScheduleCommand(1, train.Id, Array.Empty<long>()));
        var progress = train.Progress;
        world.Steps(50);
        Assert.Equal(new GridPos(0, 0), train.Trail[0]);
        Assert.Equal(progress, train.Progress);
    }
}

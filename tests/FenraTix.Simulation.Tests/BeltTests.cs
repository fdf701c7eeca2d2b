/*
 * Exercises belt logistics in worlds built by the test host with NewWorld(power: false). Each test
 * places buildings through Run, which schedules commands on the current tick and steps once. It
 * then fills a source container from player 1's inventory, steps a fixed number of ticks and reads
 * the receiving containers or the belt's items. Router builds the splitter and sorter layout
 * shared by two of the tests.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class BeltTests
{
    [Fact]
    public void BeltsCarryItemsUpAndDownRampsBetweenContainers()
    {
        var world = NewWorld(power: false);
        // The ramp up at (0, 3) lifts the line onto level 1 for the belt at (0, 4), and the ramp
        // down at (0, 5) brings it back, so the items cross a raised cell between the two
        // containers.
        world.Run(Place(Container, 0, 0), Place(Belt, 0, 2), Place(RampUp, 0, 3), Place(Belt, 0, 4, level: 1),
            Place(RampDown, 0, 5), Place(Belt, 0, 6), Place(Container, 0, 7), Give(ItemType.Ferrite, 10));
        // One ramp entity answers at both level 0 and level 1 of its cell, so a ramp is expected
        // to fill both levels.
        Assert.Same(world.At<ConveyorEntity>(0, 3), world.At<ConveyorEntity>(0, 3, 1));
        // Put moves the ten Ferrite given to player 1 into the source container, and 400 steps
        // leave time for all of it to arrive at (0, 7).
        world.Run(Put(0, 0, ItemType.Ferrite, 10));
        world.Steps(400);
        Assert.Equal(0, world.At<CrateEntity>(0, 0).TotalCount);
        Assert.Equal(10, world.At<CrateEntity>(0, 7).CountOf(ItemType.Ferrite));
    }

    [Fact]
    public void ItemsKeepTheirSpacingAndWaitAtABlockedEnd()
    {
        var world = NewWorld(power: false);
        // A plain crate takes nothing from belts, so items back up on the belt before it.
        world.Run(Place(Container, 0, 0), Place(Belt, 0, 2), Place(Crate, 0, 3), Give(ItemType.Ferrite, 10));
        world.Run(Put(0, 0, ItemType.Ferrite, 10));
        world.Steps(200);
        var belt = world.At<ConveyorEntity>(0, 2);
        // One cell holds five items 2500 apart, the first waiting at the end.
        Assert.Equal(new long[] { 10000, 7500, 5000, 2500, 0 }, belt.Items.Select(i => i.Progress));
        // Five items fit on the blocked belt, so the other five of the ten stay in the source
        // container.
        Assert.Equal(5, world.At<CrateEntity>(0, 0).TotalCount);
        Assert.Equal(0, world.At<CrateEntity>(0, 3).TotalCount);
    }

    /// <summary>A splitter or sorter at (0, 3) facing north, fed by a belt from a container, with a
    /// container taking each output: west, north and east.</summary>
    private static (SimWorld World, CrateEntity West, CrateEntity North, CrateEntity East) Router(int kind)
    {
        var world = NewWorld(power: false);
        // The outputs sit at (-2, 3) facing west, (0, 4) and (1, 2) facing east, and the tuple
        // returns them in that west, north, east order.
        world.Run(Place(Container, 0, 0), Place(Belt, 0, 2), Place(kind, 0, 3),
            Place(Container, -2, 3, Direction.West), Place(Container, 0, 4), Place(Container, 1, 2, Direction.East));
        return (world, world.At<CrateEntity>(-2, 3), world.At<CrateEntity>(0, 4), world.At<CrateEntity>(1, 2));
    }

    [Fact]
    public void SplitterSendsItemsToEachOutputInTurn()
    {
        var (world, west, north, east) = Router(Splitter);
        // The Cuprite filter on slot 0 is expected to leave the split alone: six Ferrite over
        // three outputs still give two each.
        world.Run(Give(ItemType.Ferrite, 6), new SetSorterFilterCommand(1, new GridPos(0, 3), 0, (int)ItemType.Cuprite));
        world.Run(Put(0, 0, ItemType.Ferrite, 6));
        world.Steps(200);
        Assert.Equal(new[] { 2, 2, 2 }, new[] { west.TotalCount, north.TotalCount, east.TotalCount });
    }

    [Fact]
    public void SorterFollowsItsFiltersAndOverflowTakesWhatTheyCannot()
    {
        var (world, west, north, east) = Router(Sorter);
        var cell = new GridPos(0, 3);
        // Slot 0 takes Ferrite, slot 1 everything else and slot 2 overflow; the slot 3 command and
        // the -3 filter for slot 1 are expected to change nothing, as the assert below shows slot
        // 1 keeping EverythingElse.
        world.Run(Give(ItemType.Ferrite, 5), Give(ItemType.Cuprite, 2),
            new SetSorterFilterCommand(1, cell, 0, (int)ItemType.Ferrite),
            new SetSorterFilterCommand(1, cell, 1, SplitterEntity.EverythingElse),
            new SetSorterFilterCommand(1, cell, 2, SplitterEntity.Overflow),
            new SetSorterFilterCommand(1, cell, 3, 1), new SetSorterFilterCommand(1, cell, 1, -3));
        var sorter = world.At<SplitterEntity>(0, 3);
        Assert.Equal(SplitterEntity.EverythingElse, sorter.FilterOf(1));
        world.Run(Put(0, 0, ItemType.Ferrite, 3), Put(0, 0, ItemType.Cuprite, 2));
        world.Steps(200);
        // Ferrite goes west, Cuprite goes to the catch-all north container, and overflow stays
        // empty while the filtered output has room.
        Assert.Equal(3, west.CountOf(ItemType.Ferrite));
        Assert.Equal(2, north.CountOf(ItemType.Cuprite));
        Assert.Equal(0, east.TotalCount);

        // With its filtered output gone, Ferrite goes to overflow rather than to the catch-all.
        world.Run(new RemoveBuildingCommand(1, new GridPos(-2, 3)), Put(0, 0, ItemType.Ferrite, 2));
        world.Steps(200);
        Assert.Equal(2, east.CountOf(ItemType.Ferrite));
        // North still holds only the two Cuprite from before, so none of the new Ferrite fell
        // through to the catch-all.
        Assert.Equal(2, north.TotalCount);
    }

    [Fact]
    public void MergerJoinsTwoLinesIntoOne()
    {
        var world = NewWorld(power: false);
        // One container feeds the merger from behind, one from its west side.
        world.Run(Place(Container, 0, 1), Place(Container, -2, 2, Direction.East), Place(Merger, 0, 3), Place(Container, 0, 4),
            Give(ItemType.Ferrite, 3), Give(ItemType.Cuprite, 3));
        world.Run(Put(0, 1, ItemType.Ferrite, 3), Put(-2, 2, ItemType.Cuprite, 3));
        world.Steps(100);
        var output = world.At<CrateEntity>(0, 4);
        // Both lines arrive in full at the single container in front of the merger.
        Assert.Equal(3, output.CountOf(ItemType.Ferrite));
        Assert.Equal(3, output.CountOf(ItemType.Cuprite));
    }
}

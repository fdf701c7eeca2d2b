/*
 * Tests mining. Drills placed on start depots produce ore at the depot's rate into a fixed buffer
 * until it is full, and the player can hand-mine single units from depots.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class MiningTests
{
    [Fact]
    public void DrillOnAStartDepotMines()
    {
        var world = NewWorld();
        var depot = world.StartDepot(ItemType.Ferrite);
        world.Run(Place(Drill, depot.Centre.X - 1, depot.Centre.Z - 1));
        // In a world with power the test only checks that 600 ticks produce some Ferrite, not how
        // many.
        world.Steps(600);
        Assert.True(world.Stats.Produced(ItemType.Ferrite) > 0);
    }

    [Fact]
    public void DrillMinesAtTheDepotsRateUntilItsBufferIsFull()
    {
        var world = NewWorld(power: false);
        var depot = world.StartDepot(ItemType.Cuprite);
        world.Run(Place(Drill, depot.Centre.X - 1, depot.Centre.Z - 1));
        var drill = world.DrillOn(depot);
        Assert.Equal(ItemType.Cuprite, drill.Resource);
        // A rich depot gives 60 items a minute: one every 60 ticks at full power.
        Assert.Equal(60, depot.TicksPerItem);
        // 599 ticks already give 10 items at 60 ticks each, and none has left the drill, so Stored
        // equals Produced.
        world.Steps(599);
        Assert.Equal(10, world.Stats.Produced(ItemType.Cuprite));
        Assert.Equal(10, drill.Stored);
        Assert.Equal(MachineStatus.Working, drill.GetStatus(world, out _));

        // With nothing taken out, Stored and Produced rise together, so the buffer filling at 100
        // produced shows that OutputCapacity is 100. A full buffer makes the drill idle with
        // OutputBlocked.
        world.Steps(DrillEntity.OutputCapacity * 60);
        Assert.Equal(DrillEntity.OutputCapacity, drill.Stored);
        Assert.Equal(MachineStatus.Idle, drill.GetStatus(world, out var reason));
        Assert.Equal(StatusReason.OutputBlocked, reason);
        Assert.Equal(100, world.Stats.Produced(ItemType.Cuprite));

        // Taking ore out by hand frees the buffer.
        world.Run(new MoveItemsCommand(1, drill.Origin, true, ItemType.Cuprite, 30, ContainerSection.Main));
        Assert.Equal(30, world.PlayerInventory(1).CountOf(ItemType.Cuprite));
        world.Steps(60);
        Assert.Equal(71, drill.Stored);
    }

    [Fact]
    public void HandMiningTakesOneUnitOfAMineableDepot()
    {
        var world = NewWorld();
        var ferrite = world.StartDepot(ItemType.Ferrite).Centre;
        var crude = world.StartDepot(ItemType.CrudeHydrocarbons).Centre;
        // Only the two Ferrite mines succeed. Crude is refused, (0,0) has no depot, and player 0
        // has no inventory at all.
        world.Run(new HandMineCommand(1, ferrite), new HandMineCommand(1, ferrite), new HandMineCommand(1, crude),
            new HandMineCommand(1, new GridPos(0, 0)), new HandMineCommand(0, ferrite));
        Assert.Equal(2, world.PlayerInventory(1).CountOf(ItemType.Ferrite));
        Assert.Equal(2, world.PlayerInventory(1).Total);
        Assert.Null(world.PlayerInventory(0));
    }
}

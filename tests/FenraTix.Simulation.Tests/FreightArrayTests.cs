/*
 * Feeds the freight array from a container and follows its phases. Items that are not wanted in
 * the current phase stay in the container, deliveries are counted per slot, and the phase moves on
 * once the girders and plates are all in.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class FreightArrayTests
{
    [Fact]
    public void TheArrayTakesOnlyTheCurrentPhasesItemsAndMovesOn()
    {
        var world = NewWorld(power: false);
        world.Run(Place(Container, 0, 0), Place(FreightArray, 0, 2), Give(ItemType.MicroLogicBoard, 5),
            Give(ItemType.StructuralGirder, 500), Give(ItemType.RolledSteelPlate, 300));
        var container = world.At<CrateEntity>(0, 0);
        world.Run(Put(0, 0, ItemType.MicroLogicBoard, 5));
        // The boards are not taken in phase 0, so all five stay in the container.
        world.Steps(20);
        var array = world.FreightArray;
        Assert.Equal(0, array.Phase);
        Assert.Equal(5, container.TotalCount);

        // The boards go back to the player, and the girders and plates for phase 0 go in.
        world.Run(new MoveItemsCommand(1, new GridPos(0, 0), true, ItemType.MicroLogicBoard, 5, ContainerSection.Main),
            Put(0, 0, ItemType.StructuralGirder, 500), Put(0, 0, ItemType.RolledSteelPlate, 300));
        world.Steps(400);
        Assert.Equal(0, array.Phase);
        Assert.True(array.DeliveredOf(0) > 300);
        // 450 more steps let the remaining deliveries finish, moving the array to phase 1.
        world.Steps(450);
        Assert.Equal(1, array.Phase);
        Assert.Equal(500, world.Stats.Consumed(ItemType.StructuralGirder));
        Assert.Equal(300, world.Stats.Consumed(ItemType.RolledSteelPlate));
        // The second phase wants Micro-Logic Boards first.
        world.Run(Put(0, 0, ItemType.MicroLogicBoard, 5));
        world.Steps(10);
        Assert.Equal(5, array.DeliveredOf(0));
        Assert.False(array.IsComplete);
    }
}

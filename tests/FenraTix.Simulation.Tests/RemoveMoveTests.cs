/*
 * Exercises removing and moving buildings through commands run on fresh worlds from the shared
 * Host helpers. Removal is checked for where a building's contents go: a spill crate nearby, or
 * the remover's backpack when no ground is free. It is also checked for the material refund under
 * the Matrix. Moving is checked for keeping the same machine state, owner, recipe and cables. Each
 * world.Run call submits its commands and advances the world, so the assertions after it see their
 * effects.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class RemoveMoveTests
{
    [Fact]
    public void OnePileSpillsIntoOneCrateAndAnOldCrateIsNotReusedAfterItsWindow()
    {
        // 260 cast iron is given so that 250 go into the first crate and 10 into the second one
        // further on.
        var world = NewWorld();
        world.Run(Place(Crate, 0, 0), Give(ItemType.CastIron, 260), Give(ItemType.Ferrite, 30));
        world.Run(Put(0, 0, ItemType.CastIron, 250), Put(0, 0, ItemType.Ferrite, 30), Place(Crate, 5, 5));
        // Removing the full crate leaves all 280 items in one spill crate, not one crate per item
        // type. The crate at (5, 5) is excluded, so the single remaining crate must be that spill.
        world.Run(new RemoveBuildingCommand(1, new GridPos(0, 0)));

        var spill = Assert.Single(world.Entities.OfType<CrateEntity>(), c => c.Origin != new GridPos(5, 5));
        Assert.Equal(250, spill.CountOf(ItemType.CastIron));
        Assert.Equal(30, spill.CountOf(ItemType.Ferrite));

        // Steps 121 ticks before the second removal, so the first spill crate is past the window
        // the test name speaks of.
        world.Steps(121);
        world.Run(Put(5, 5, ItemType.CastIron, 10));
        world.Run(new RemoveBuildingCommand(1, new GridPos(5, 5)));
        // The older spill crate still holds exactly its 280 items, so the 10 cast iron from (5, 5)
        // went into a new crate at (5, 5), making two crates in all.
        Assert.Equal(280, spill.TotalCount);
        Assert.Equal(10, world.At<CrateEntity>(5, 5).CountOf(ItemType.CastIron));
        Assert.Equal(2, world.Entities.OfType<CrateEntity>().Count());
    }

    [Fact]
    public void RemovalRefundsTheRemoverOnlyWhileCostsApply()
    {
        var world = NewWorld(matrix: true);
        // Player 0 turns on unlimited materials for player 2, so player 2's placements cost
        // nothing and their removals should refund nothing.
        world.Run(Give(ItemType.CastIron, 5), Give(ItemType.CastIron, 5, player: 2), new SetUnlimitedMaterialsCommand(0, 2, true));
        world.Run(Place(Crate, 0, 0), Place(Crate, 2, 0, player: 2), Place(Crate, 4, 0, player: 2));
        // With the Matrix on, a crate costs player 1 all 5 cast iron, while player 2 keeps theirs.
        Assert.Equal(0, world.PlayerInventory(1).CountOf(ItemType.CastIron));
        Assert.Equal(5, world.PlayerInventory(2).CountOf(ItemType.CastIron));

        // Player 1 gets 5 back and player 2, with unlimited materials, gets nothing. Player 0
        // removes the third crate yet ends with no inventory at all.
        world.Run(new RemoveBuildingCommand(1, new GridPos(0, 0)), new RemoveBuildingCommand(2, new GridPos(2, 0)),
            new RemoveBuildingCommand(0, new GridPos(4, 0)));
        Assert.Empty(world.Entities);
        Assert.Equal(5, world.PlayerInventory(1).CountOf(ItemType.CastIron));
        Assert.Equal(5, world.PlayerInventory(2).CountOf(ItemType.CastIron));
        Assert.Null(world.PlayerInventory(0));

        // A spill crate cost nothing, so taking it down refunds nothing, after a save and load too.
        world.Run(Place(Crate, 0, 0), Give(ItemType.Ferrite, 5));
        world.Run(Put(0, 0, ItemType.Ferrite, 5));
        // Removing the ferrite-filled crate refunds its 5 cast iron and leaves a spill crate with
        // the ferrite at (0, 0). Removing that spill crate after RoundTrip yields a crate with the
        // same 5 ferrite and no further cast iron.
        world.Run(new RemoveBuildingCommand(1, new GridPos(0, 0)));
        var loaded = world.RoundTrip();
        loaded.Run(new RemoveBuildingCommand(1, new GridPos(0, 0)));
        Assert.Equal(5, loaded.PlayerInventory(1).CountOf(ItemType.CastIron));
        Assert.Equal(5, loaded.At<CrateEntity>(0, 0).CountOf(ItemType.Ferrite));

        // Without the Matrix, building and removing never create an inventory for the player.
        var free = NewWorld();
        free.Run(Place(Crate, 0, 0));
        free.Run(new RemoveBuildingCommand(1, new GridPos(0, 0)));
        Assert.Null(free.PlayerInventory(1));
    }

    [Fact]
    public void WithNoGroundForASpillCrateTheContentsGoToTheBackpack()
    {
        var world = NewWorld();
        // Over the middle of a lake: every cell within three of the crate is water.
        world.Run(Place(Foundation, 210, 0, level: 1), Give(ItemType.Ferrite, 30));
        world.Run(Place(Crate, 210, 0, level: 1));
        world.Run(Put(210, 0, ItemType.Ferrite, 30));
        Assert.Equal(0, world.PlayerInventory(1).CountOf(ItemType.Ferrite));
        // The trailing 1 is the level the foundation and crate were placed on.
        world.Run(new RemoveBuildingCommand(1, new GridPos(210, 0), 1));
        Assert.Equal(30, world.PlayerInventory(1).CountOf(ItemType.Ferrite));
        Assert.Empty(world.Entities.OfType<CrateEntity>());
    }

    [Fact]
    public void MovingKeepsTheMachinesStateAndItsCables()
    {
        var world = NewWorld();
        var removed = new List<Entity>();
        world.EntityRemoved += removed.Add;
        world.Run(Place(Boiler, 0, 0), Place(Kiln, 5, 0), Place(Crate, 5, 7), Give(ItemType.Ferrite, 10));
        // The cable links the boiler and the kiln, and the 10 ferrite go into the kiln; starting
        // the first run takes one of them, leaving 9.
        world.Run(new ToggleCableCommand(1, new GridPos(0, 0), new GridPos(5, 0)), Put(5, 0, ItemType.Ferrite, 10));
        world.Steps(5);
        var kiln = world.At<CrafterEntity>(5, 0);
        // Working on the first run, but the boiler has no fuel, so it makes no progress.
        Assert.True(kiln.IsWorking);
        Assert.Equal(9, kiln.InputCount(ItemType.Ferrite));

        // The kiln is picked by the cell (6, 1) rather than its origin. This first move, to (5,
        // 6), one cell from the crate at (5, 7), is expected to be refused, leaving the very same
        // kiln object in place.
        world.Run(new MoveBuildingCommand(1, new GridPos(6, 1), 0, new GridPos(5, 6), Direction.North));
        Assert.Same(kiln, world.At<CrafterEntity>(5, 0));
        world.Run(new MoveBuildingCommand(1, new GridPos(6, 1), 0, new GridPos(5, 4), Direction.East));
        var moved = world.At<CrafterEntity>(5, 4);
        Assert.Null(world.EntityAt(new GridPos(5, 0)));
        // A successful move raises EntityRemoved once, for the old kiln object. The entity found
        // at the new place carries over the facing, owner, run progress, inputs, recipe and boiler
        // cable.
        Assert.Equal(new Entity[] { kiln }, removed);
        Assert.Equal(Direction.East, moved.Facing);
        Assert.Equal(1, moved.OwnerId);
        Assert.True(moved.IsWorking);
        Assert.Equal(kiln.TicksRemaining, moved.TicksRemaining);
        Assert.Equal(9, moved.InputCount(ItemType.Ferrite));
        Assert.Equal(1, moved.Recipe.Id);
        Assert.True(world.Power.HasCable(world.At<StokerBoilerEntity>(0, 0), moved));
        Assert.True(moved.IsOnPowerGrid);
    }
}

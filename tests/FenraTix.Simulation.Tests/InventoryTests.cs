/*
 * Checks player inventories and system-only commands. It covers moving items between a player and
 * a crate, discarding, the backpack's slot limit, and the player names and unlimited materials
 * that only the system player may set.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class InventoryTests
{
    [Fact]
    public void ItemsMoveBetweenThePlayerAndACrateAndCanBeDiscarded()
    {
        var world = NewWorld();
        // The give sent by player 1 itself is expected to be ignored, so only the system player's
        // 150 arrive.
        world.Run(Place(Crate, 0, 0), Give(ItemType.Ferrite, 150), new GiveItemsCommand(1, 1, ItemType.Ferrite, 50));
        var inventory = world.PlayerInventory(1);
        var crate = world.At<CrateEntity>(0, 0);
        Assert.Equal(150, inventory.CountOf(ItemType.Ferrite));

        world.Run(Put(0, 0, ItemType.Ferrite, 100));
        Assert.Equal(100, crate.CountOf(ItemType.Ferrite));
        Assert.Equal(50, inventory.CountOf(ItemType.Ferrite));
        // With its flag true, MoveItemsCommand takes from the crate to the player, while Put sends
        // false to put in.
        world.Run(new MoveItemsCommand(1, new GridPos(0, 0), true, ItemType.Ferrite, 30, ContainerSection.Main));
        Assert.Equal(70, crate.CountOf(ItemType.Ferrite));
        Assert.Equal(80, inventory.CountOf(ItemType.Ferrite));
        // Only what the player carries can be put in.
        world.Run(Put(0, 0, ItemType.Ferrite, 500), Put(0, 0, ItemType.Cuprite, 5));
        // Putting 500 moves only the 80 carried, for 70 + 80 = 150 in the crate, and the Cuprite
        // that was never given adds nothing.
        Assert.Equal(150, crate.TotalCount);
        Assert.Equal(0, inventory.Total);

        world.Run(new MoveItemsCommand(1, new GridPos(0, 0), true, ItemType.Ferrite, 50, ContainerSection.Main));
        // The negative discard is expected to change nothing: 50 taken minus 20 discarded leaves
        // 30.
        world.Run(new DiscardItemsCommand(1, ItemType.Ferrite, 20), new DiscardItemsCommand(1, ItemType.Ferrite, -5));
        Assert.Equal(30, inventory.CountOf(ItemType.Ferrite));
        // Discarding 100 of 30 empties the inventory, and player 3 has no inventory at all.
        world.Run(new DiscardItemsCommand(1, ItemType.Ferrite, 100), new DiscardItemsCommand(3, ItemType.Ferrite, 1));
        Assert.Equal(0, inventory.Total);
        Assert.Null(world.PlayerInventory(3));
    }

    [Fact]
    public void TheBackpackTakesOnlyWhatFits()
    {
        var world = NewWorld();
        world.Run(Place(Crate, 0, 0), Give(ItemType.Ferrite, 150));
        world.Run(Put(0, 0, ItemType.Ferrite, 150));
        // This gives 40 more Cast Iron than every slot can hold; only a full backpack's worth is
        // kept.
        world.Run(Give(ItemType.CastIron, SimWorld.PlayerInventorySlots * Inventory.StackSize + 40));
        var inventory = world.PlayerInventory(1);
        Assert.Equal(SimWorld.PlayerInventorySlots * Inventory.StackSize, inventory.Total);
        // With no free slot the take moves nothing, and the crate keeps all 150.
        world.Run(new MoveItemsCommand(1, new GridPos(0, 0), true, ItemType.Ferrite, 150, ContainerSection.Main));
        Assert.Equal(150, world.At<CrateEntity>(0, 0).TotalCount);
        // One emptied slot has room for one stack.
        world.Run(new DiscardItemsCommand(1, ItemType.CastIron, Inventory.StackSize));
        world.Run(new MoveItemsCommand(1, new GridPos(0, 0), true, ItemType.Ferrite, 150, ContainerSection.Main));
        // Only one stack fits in the emptied slot, and the 50 left in the crate show that a stack
        // is 100 here.
        Assert.Equal(Inventory.StackSize, inventory.CountOf(ItemType.Ferrite));
        Assert.Equal(50, world.At<CrateEntity>(0, 0).TotalCount);
    }

    [Fact]
    public void OnlyTheSystemPlayerNamesPlayersAndSwitchesUnlimitedMaterials()
    {
        var world = NewWorld();
        // Player 2 naming itself and any command that names player 0 are ignored, and the name is
        // trimmed.
        world.Run(new SetPlayerNameCommand(0, 1, "  Ada  "), new SetPlayerNameCommand(2, 2, "Self"),
            new SetPlayerNameCommand(0, 0, "System"));
        Assert.Equal("Ada", world.PlayerName(1));
        Assert.Null(world.PlayerName(2));
        Assert.Null(world.PlayerName(0));
        // A blank name leaves the old name in place.
        world.Run(new SetPlayerNameCommand(0, 1, "   "));
        Assert.Equal("Ada", world.PlayerName(1));
        // Thirty characters inside spaces are trimmed and then cut to MaxNameLength.
        world.Run(new SetPlayerNameCommand(0, 1, " " + new string('x', 30) + " "));
        Assert.Equal(new string('x', SetPlayerNameCommand.MaxNameLength), world.PlayerName(1));

        // Only the system player's toggle takes effect, whether it switches the setting on or off.
        world.Run(new SetUnlimitedMaterialsCommand(0, 1, true), new SetUnlimitedMaterialsCommand(2, 2, true));
        Assert.True(world.HasUnlimitedMaterials(1));
        Assert.False(world.HasUnlimitedMaterials(2));
        world.Run(new SetUnlimitedMaterialsCommand(0, 1, false));
        Assert.False(world.HasUnlimitedMaterials(1));
    }
}

/*
 * Checks the shop: a recycler turns girders into Scrap Credits, which buy items, telemetry and
 * drone colours. BuyProblem gives the reason a purchase is refused, and repainting is limited to
 * colours the player owns.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class ShopTests
{
    [Fact]
    public void RecycledCreditsBuyItemsTelemetryAndPaint()
    {
        // Power is off, and the recycler still turns girders into credits here.
        var world = NewWorld(power: false);
        world.Run(Place(Recycler, 0, 0), Give(ItemType.StructuralGirder, 100));
        world.Run(Put(0, 0, ItemType.StructuralGirder, 100));
        // A girder is worth 8 Scrap Credits and the recycler takes 15 ticks over each.
        world.Steps(15 * 100 - 1);
        Assert.Equal(800, world.Credits);
        Assert.Equal(100, world.Stats.Consumed(ItemType.StructuralGirder));

        // Credits and Telemetry are world-wide, so item 20 bought by player 1 and by player 0
        // draws on the same credits; after items 10, 20, 20 and 1, 50 credits remain.
        world.Run(new ShopCommand(1, 10));
        Assert.Equal(100, world.PlayerInventory(1).CountOf(ItemType.CastIron));
        world.Run(new ShopCommand(1, 20), new ShopCommand(0, 20));
        Assert.Equal(50, world.Telemetry);
        world.Run(new ShopCommand(1, 1));
        Assert.Equal(50, world.Credits);
        Assert.Equal(1, world.DroneColorOf(1));
        Assert.True(world.OwnsColor(1, 1));
        Assert.False(world.OwnsColor(2, 1));

        Assert.Equal("Already yours.", world.BuyProblem(1, ShopItem.Find(1)));
        Assert.Equal("Needs 100 Scrap Credits (50 now): recycle more.", world.BuyProblem(1, ShopItem.Find(4)));
        Assert.Equal("Not for sale.", world.BuyProblem(1, ShopItem.Find(7)));
        // Both purchases fail, item 4 for lack of credits and colour 1 as already owned, so
        // credits stay at 50.
        world.Run(new ShopCommand(1, 4), new ShopCommand(1, 1));
        Assert.Equal(50, world.Credits);

        // Repainting takes only colours the player owns; the first colour is everyone's.
        world.Run(new ShopCommand(1, 0, 0));
        Assert.Equal(0, world.DroneColorOf(1));
        // Player 1 does not own colour 2, so this repaint is ignored.
        world.Run(new ShopCommand(1, 0, 2));
        Assert.Equal(0, world.DroneColorOf(1));
        world.Run(new ShopCommand(1, 0, 1));
        Assert.Equal(1, world.DroneColorOf(1));
    }
}

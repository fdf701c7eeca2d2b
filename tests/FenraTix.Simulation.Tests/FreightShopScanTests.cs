using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;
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
        world.Steps(20);
        var array = world.FreightArray;
        Assert.Equal(0, array.Phase);
        Assert.Equal(5, container.TotalCount);

        world.Run(new MoveItemsCommand(1, new GridPos(0, 0), true, ItemType.MicroLogicBoard, 5, ContainerSection.Main),
            Put(0, 0, ItemType.StructuralGirder, 500), Put(0, 0, ItemType.RolledSteelPlate, 300));
        world.Steps(400);
        Assert.Equal(0, array.Phase);
        Assert.True(array.DeliveredOf(0) > 300);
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

public class ShopTests
{
    [Fact]
    public void RecycledCreditsBuyItemsTelemetryAndPaint()
    {
        var world = NewWorld(power: false);
        world.Run(Place(Recycler, 0, 0), Give(ItemType.StructuralGirder, 100));
        world.Run(Put(0, 0, ItemType.StructuralGirder, 100));
        // A girder is worth 8 Scrap Credits and the recycler takes 15 ticks over each.
        world.Steps(15 * 100 - 1);
        Assert.Equal(800, world.Credits);
        Assert.Equal(100, world.Stats.Consumed(ItemType.StructuralGirder));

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
        world.Run(new ShopCommand(1, 4), new ShopCommand(1, 1));
        Assert.Equal(50, world.Credits);

        // Repainting takes only colours the player owns; the first colour is everyone's.
        world.Run(new ShopCommand(1, 0, 0));
        Assert.Equal(0, world.DroneColorOf(1));
        world.Run(new ShopCommand(1, 0, 2));
        Assert.Equal(0, world.DroneColorOf(1));
        world.Run(new ShopCommand(1, 0, 1));
        Assert.Equal(1, world.DroneColorOf(1));
    }
}

public class ScanTests
{
    [Fact]
    public void ScanningRevealsHiddenDepositsSoTheyCanBeBuiltOn()
    {
        var world = NewWorld();
        var bauxite = world.Map.DepotsInChunk(1, -8).First(d => d.Resource == ItemType.Bauxite);
        var origin = new GridPos(67, -500);
        Assert.Same(bauxite, world.DepotUnder(Def(Drill), origin));
        Assert.False(world.IsRevealed(bauxite));
        Assert.True(world.IsRevealed(world.StartDepot(ItemType.Ferrite)));
        Assert.Equal(PlacementResult.NoDepot, world.CheckPlacement(Def(Drill), origin));

        var centre = new GridPos(bauxite.Centre.X + 50, bauxite.Centre.Z);
        world.Run(new ScanCommand(1, centre));
        Assert.True(world.IsRevealed(bauxite));
        Assert.Equal(centre, world.LastScan.Centre);
        Assert.True(world.LastScan.Found >= 1);
        Assert.Equal(1, world.ScanVersion);
        world.Run(new ScanCommand(1, centre), Place(Drill, origin.X, origin.Z));
        Assert.Equal(0, world.LastScan.Found);
        Assert.Equal(1, world.ScanVersion);
        Assert.NotNull(world.DrillOn(bauxite));
    }

    [Fact]
    public void AScanReachesSixtyCellsAndNoFurther()
    {
        SimWorld WorldWithOneHiddenCell(out Depot depot)
        {
            var map = StoredMap();
            Assert.Null(map.DepotAt(new GridPos(0, 0)));
            depot = map.AddDepot(ItemType.Iridium, DepotRichness.Rich, new GridPos(0, 0));
            map.AssignCell(new GridPos(0, 0), depot);
            return NewWorld(map: map);
        }
        var near = WorldWithOneHiddenCell(out var first);
        near.Run(new ScanCommand(1, new GridPos(36, 48)));
        Assert.True(near.IsRevealed(first));
        var far = WorldWithOneHiddenCell(out var second);
        far.Run(new ScanCommand(1, new GridPos(37, 48)));
        Assert.False(far.IsRevealed(second));
        Assert.Equal(0, far.ScanVersion);
    }
}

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
        var world = NewWorld();
        world.Run(Place(Crate, 0, 0), Give(ItemType.CastIron, 260), Give(ItemType.Ferrite, 30));
        world.Run(Put(0, 0, ItemType.CastIron, 250), Put(0, 0, ItemType.Ferrite, 30), Place(Crate, 5, 5));
        world.Run(new RemoveBuildingCommand(1, new GridPos(0, 0)));

        var spill = Assert.Single(world.Entities.OfType<CrateEntity>(), c => c.Origin != new GridPos(5, 5));
        Assert.Equal(250, spill.CountOf(ItemType.CastIron));
        Assert.Equal(30, spill.CountOf(ItemType.Ferrite));

        world.Steps(121);
        world.Run(Put(5, 5, ItemType.CastIron, 10));
        world.Run(new RemoveBuildingCommand(1, new GridPos(5, 5)));
        Assert.Equal(280, spill.TotalCount);
        Assert.Equal(10, world.At<CrateEntity>(5, 5).CountOf(ItemType.CastIron));
        Assert.Equal(2, world.Entities.OfType<CrateEntity>().Count());
    }
}

using FenraTix.Simulation.Commands;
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
        world.Steps(600);
        Assert.True(world.Stats.Produced(ItemType.Ferrite) > 0);
    }
}

/*
 * Covers how scans reveal hidden depots. An unrevealed depot refuses a drill, a scan reveals
 * depots within its reach, and ScanVersion only counts scans that found something.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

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

        // The scan centre lies 50 cells east of the depot centre, which is still inside the reach
        // tested below.
        var centre = new GridPos(bauxite.Centre.X + 50, bauxite.Centre.Z);
        world.Run(new ScanCommand(1, centre));
        Assert.True(world.IsRevealed(bauxite));
        Assert.Equal(centre, world.LastScan.Centre);
        Assert.True(world.LastScan.Found >= 1);
        Assert.Equal(1, world.ScanVersion);
        // Scanning the same place again finds nothing new, so Found is 0 and ScanVersion stays 1.
        // The drill placed in the same Run succeeds now that the depot is revealed.
        world.Run(new ScanCommand(1, centre), Place(Drill, origin.X, origin.Z));
        Assert.Equal(0, world.LastScan.Found);
        Assert.Equal(1, world.ScanVersion);
        Assert.NotNull(world.DrillOn(bauxite));
    }

    [Fact]
    public void AScanReachesSixtyCellsAndNoFurther()
    {
        // Builds a stored map with one Iridium depot covering only cell (0, 0), so reach is
        // measured from that cell alone.
        SimWorld WorldWithOneHiddenCell(out Depot depot)
        {
            var map = StoredMap();
            Assert.Null(map.DepotAt(new GridPos(0, 0)));
            depot = map.AddDepot(ItemType.Iridium, DepotRichness.Rich, new GridPos(0, 0));
            map.AssignCell(new GridPos(0, 0), depot);
            return NewWorld(map: map);
        }
        var near = WorldWithOneHiddenCell(out var first);
        // (36, 48) is exactly 60 cells from (0, 0), since 36*36 + 48*48 = 3600 = 60*60. (37, 48)
        // gives 3673, just over, so that depot stays hidden and ScanVersion stays 0.
        near.Run(new ScanCommand(1, new GridPos(36, 48)));
        Assert.True(near.IsRevealed(first));
        var far = WorldWithOneHiddenCell(out var second);
        far.Run(new ScanCommand(1, new GridPos(37, 48)));
        Assert.False(far.IsRevealed(second));
        Assert.Equal(0, far.ScanVersion);
    }
}

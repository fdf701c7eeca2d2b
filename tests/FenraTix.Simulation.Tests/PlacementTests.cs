/*
 * Tests building placement. CheckPlacement returns a distinct result for each reason it refuses a
 * site, and the tests go through the world edge, water, slopes, depots, rails, single-instance
 * buildings, matrix locks and raised levels with foundations. DepotUnder picks the depot that
 * covers the most cells of a drill's footprint. A refused PlaceBuildingCommand leaves the world
 * unchanged.
 */
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class PlacementTests
{
    [Fact]
    public void PlaceBuildingCommandBuildsWhatCheckPlacementAllows()
    {
        var world = NewWorld();
        Assert.True(world.CanPlace(Def(Kiln), new GridPos(0, 0)));
        world.Run(Place(Kiln, 0, 0, Direction.East));
        // Looking the kiln up at (1,1) finds the kiln whose origin is (0,0), so At finds a
        // building from any cell it covers.
        var kiln = world.At<CrafterEntity>(1, 1);
        Assert.Equal(new GridPos(0, 0), kiln.Origin);
        Assert.Equal(Direction.East, kiln.Facing);
        Assert.Equal(1, kiln.OwnerId);
        Assert.False(world.CanPlace(Def(Crate), new GridPos(1, 0)));
        // A refused placement changes nothing.
        world.Run(Place(Crate, 1, 0));
        Assert.Same(kiln, world.EntityAt(new GridPos(1, 0)));
        Assert.Single(world.Entities);
    }

    [Fact]
    public void EachRefusalHasItsOwnResult()
    {
        var world = NewWorld();
        var map = world.Map;
        PlacementResult Check(int id, int x, int z, int level = 0) => world.CheckPlacement(Def(id), new GridPos(x, z), level);

        // x = HalfSize is already outside the map, and a drill at -HalfSize - 1 lies outside on
        // the other side.
        Assert.Equal(PlacementResult.OutsideWorld, Check(Crate, map.HalfSize, 0));
        Assert.Equal(PlacementResult.OutsideWorld, Check(Drill, -map.HalfSize - 1, 0));
        // The lake cell at (210,0) refuses a crate but takes a belt.
        Assert.Equal(PlacementResult.Water, Check(Crate, 210, 0));
        Assert.Equal(PlacementResult.Ok, Check(Belt, 210, 0));
        Assert.Equal(PlacementResult.NoDepot, Check(Drill, -1, -1));
        Assert.Equal(PlacementResult.NoDepot, Check(Wellhead, 6, -6));
        // Crude is for wellheads only.
        Assert.Equal(ItemType.CrudeHydrocarbons, world.DepotUnder(Def(Drill), new GridPos(9, -11)).Resource);
        Assert.Equal(PlacementResult.NoDepot, Check(Drill, 9, -11));
        Assert.Equal(PlacementResult.Ok, Check(Wellhead, 6, -12));
        // The locomotive needs rail, and the turbine needs water, which the river at (-1328,15)
        // provides.
        Assert.Equal(PlacementResult.NeedsRail, Check(Locomotive, 0, 0));
        Assert.Equal(PlacementResult.NeedsWater, Check(Turbine, 0, 0));
        Assert.Equal(PlacementResult.Ok, Check(Turbine, -1328, 15));

        var ferrite = world.StartDepot(ItemType.Ferrite);
        var first = new GridPos(ferrite.Centre.X - 1, ferrite.Centre.Z - 1);
        world.Run(Place(Drill, first.X, first.Z), Place(Rail, 0, 0), Place(FreightArray, -20, 20));
        // A crate two cells right of and below the drill's origin is Occupied, so the drill covers
        // that cell.
        Assert.Equal(PlacementResult.Occupied, Check(Crate, first.X + 2, first.Z + 2));
        // A second drill on the same depot, clear of the first.
        var second = new GridPos(first.X - 3, first.Z);
        Assert.Same(ferrite, world.DepotUnder(Def(Drill), second));
        // A second drill on a depot that already has one is refused, even on free cells.
        Assert.Equal(PlacementResult.DepotTaken, world.CheckPlacement(Def(Drill), second));
        Assert.Equal(PlacementResult.Ok, Check(Locomotive, 0, 0));
        // Level 1 is refused for the locomotive that fits at level 0, and a second FreightArray is
        // refused anywhere.
        Assert.Equal(PlacementResult.WrongLevel, Check(Locomotive, 0, 0, 1));
        Assert.Equal(PlacementResult.OnlyOne, Check(FreightArray, 20, 20));

        var locked = NewWorld(matrix: true);
        // In a matrix world the Splitter starts locked while the Kiln does not.
        Assert.Equal(PlacementResult.Locked, locked.CheckPlacement(Def(Splitter), new GridPos(0, 0)));
        Assert.Equal(PlacementResult.Ok, locked.CheckPlacement(Def(Kiln), new GridPos(0, 0)));
    }

    [Fact]
    public void NotFlatGroundRefusesMachinesButNotBelts()
    {
        var map = StoredMap();
        var world = NewWorld(map: map);
        // Range(-60, 120) scans x from -60 to 59 along z = 40 for the first cell that is neither
        // flat nor water.
        var slope = Enumerable.Range(-60, 120).Select(x => new GridPos(x, 40)).First(c => !map.IsFlat(c) && !map.IsWater(c));
        Assert.Equal(PlacementResult.NotFlat, world.CheckPlacement(Def(Crate), slope));
        Assert.Equal(PlacementResult.Ok, world.CheckPlacement(Def(Belt), slope));
        Assert.Equal(PlacementResult.Ok, world.CheckPlacement(Def(Rail), slope));
    }

    [Fact]
    public void LevelsAndFoundations()
    {
        var world = NewWorld();
        PlacementResult Check(int id, int x, int z, int level) => world.CheckPlacement(Def(id), new GridPos(x, z), level);

        // A foundation never stands at ground level. Levels above MaxLevel or below 0 are refused,
        // as are a ramp at MaxLevel, which would need the level above it, and a drill above the
        // ground.
        Assert.Equal(PlacementResult.WrongLevel, Check(Foundation, 0, 0, 0));
        Assert.Equal(PlacementResult.WrongLevel, Check(Crate, 0, 0, SimWorld.MaxLevel + 1));
        Assert.Equal(PlacementResult.WrongLevel, Check(Crate, 0, 0, -1));
        Assert.Equal(PlacementResult.WrongLevel, Check(RampUp, 0, 0, SimWorld.MaxLevel));
        Assert.Equal(PlacementResult.WrongLevel, Check(Drill, 0, 0, 1));
        Assert.Equal(PlacementResult.Ok, Check(Belt, 0, 0, 2));
        Assert.Equal(PlacementResult.NeedsFoundation, Check(Kiln, 0, 0, 1));

        // Raised machines need a foundation under every cell, and the foundation shares the cell.
        world.Run(Place(Foundation, 0, 0, level: 1), Place(Foundation, 1, 0, level: 1), Place(Foundation, 0, 1, level: 1));
        Assert.Equal(PlacementResult.NeedsFoundation, Check(Kiln, 0, 0, 1));
        world.Run(Place(Foundation, 1, 1, level: 1), Place(Kiln, 0, 0, level: 1));
        Assert.True(world.HasFoundation(new GridPos(1, 1), 1));
        Assert.Equal(1, world.At<CrafterEntity>(1, 1, 1).Level);
        // EntityAt without a level finds nothing at (1,1), because the kiln stands at level 1.
        Assert.Null(world.EntityAt(new GridPos(1, 1)));
        // The raised kiln takes the cell at level 1, so a second foundation there is Occupied.
        Assert.Equal(PlacementResult.Occupied, Check(Foundation, 1, 1, 1));
        // Raised cells skip the ground checks: a foundation and a crate stand over a lake.
        world.Run(Place(Foundation, 210, 0, level: 1));
        Assert.Equal(PlacementResult.Ok, Check(Crate, 210, 0, 1));
        // A ramp takes its own level and the one above it.
        world.Run(Place(RampUp, 5, 0));
        // The ground-level ramp at (5,0) blocks level 1 but leaves level 2 free.
        Assert.Equal(PlacementResult.Occupied, Check(Belt, 5, 0, 1));
        Assert.Equal(PlacementResult.Ok, Check(Belt, 5, 0, 2));
    }

    [Fact]
    public void DepotUnderTakesTheMostCellsAndTheLowestIdOnATie()
    {
        var map = StoredMap();
        // low is added first and has the lower id, and each depot gets two cells under a drill
        // placed at (0,0).
        var low = map.AddDepot(ItemType.Ferrite, DepotRichness.Rich, new GridPos(0, 0));
        var high = map.AddDepot(ItemType.Cuprite, DepotRichness.Rich, new GridPos(2, 0));
        map.AssignCell(new GridPos(0, 0), low);
        map.AssignCell(new GridPos(0, 1), low);
        map.AssignCell(new GridPos(2, 0), high);
        map.AssignCell(new GridPos(2, 1), high);
        var world = NewWorld(map: map);
        // A 2-to-2 tie goes to low, the depot with the lower id.
        Assert.Same(low, world.DepotUnder(Def(Drill), new GridPos(0, 0)));
        map.AssignCell(new GridPos(1, 0), high);
        // Moving (1,0) to high gives it 3 cells against 2, so high wins. The footprint at (-4,0)
        // covers no depot cell, so the result is null.
        Assert.Same(high, world.DepotUnder(Def(Drill), new GridPos(0, 0)));
        Assert.Null(world.DepotUnder(Def(Drill), new GridPos(-4, 0)));
    }
}

/*
 * Tests the blueprint matrix, which a world with matrix: true turns on. Buildings cost materials
 * from player 1's inventory, recipes and buildings stay locked until their node is unlocked, and
 * an analysis rig turns delivered items into telemetry that pays for unlocks. Player 0 acts as the
 * system player and gets nodes for free, together with their prerequisites. Nodes can also require
 * licences on top of telemetry.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class MatrixTests
{
    [Fact]
    public void LockedRecipeIsRefusedUntilItsNodeIsUnlocked()
    {
        var world = NewWorld(matrix: true);
        world.Run(new SetUnlimitedMaterialsCommand(0, 1, true));
        world.Run(Place(Kiln, 0, 0));
        var kiln = world.At<CrafterEntity>(0, 0);

        // Recipe 5 is refused while its node is locked, so the kiln keeps recipe 1, the one it
        // already has, while the unlocked recipe 2 is accepted.
        world.Run(new SetRecipeCommand(1, new GridPos(0, 0), 5));
        Assert.Equal(1, kiln.Recipe.Id);
        world.Run(new SetRecipeCommand(1, new GridPos(0, 0), 2));
        Assert.Equal(2, kiln.Recipe.Id);

        // Player 0 unlocks node 15 at no cost, and that makes recipe 5 available.
        world.Run(new UnlockNodeCommand(0, 15));
        world.Run(new SetRecipeCommand(1, new GridPos(0, 0), 5));
        Assert.Equal(5, kiln.Recipe.Id);
    }

    [Fact]
    public void BuildingsCostMaterialsAndTheRigEarnsTelemetryToUnlockNodes()
    {
        var world = NewWorld(power: false, matrix: true);
        var drill = Def(Drill);
        // MissingFor lists player 1's shortfall for each item: a drill costs 20 Ferrite and 10
        // BasaltStone, and the empty inventory lacks all of it.
        Assert.Equal(new[] { (ItemType.Ferrite, 20), (ItemType.BasaltStone, 10) },
            world.MissingFor(1, drill).Select(s => (s.Type, s.Count)));
        world.Run(Give(ItemType.Ferrite, 5), Give(ItemType.CastIron, 20), Give(ItemType.RefinedCopper, 10));
        // The 5 Ferrite cut the Ferrite shortfall to 15. The CastIron and RefinedCopper do not
        // count toward a drill.
        Assert.Equal(new[] { (ItemType.Ferrite, 15), (ItemType.BasaltStone, 10) },
            world.MissingFor(1, drill).Select(s => (s.Type, s.Count)));

        // A build that cannot be paid in full takes nothing.
        var depot = world.StartDepot(ItemType.Ferrite);
        // With 5 of the 20 Ferrite the drill cannot be paid in full, so it is not built and the 5
        // Ferrite stay in the inventory.
        world.Run(Place(Drill, depot.Centre.X - 1, depot.Centre.Z - 1));
        Assert.Null(world.DrillOn(depot));
        Assert.Equal(5, world.PlayerInventory(1).CountOf(ItemType.Ferrite));

        world.Run(Place(Rig, 0, 0), Give(ItemType.StructuralGirder, 3), Give(ItemType.Ferrite, 15), Give(ItemType.BasaltStone, 10));
        // Building the rig used up all 20 CastIron, and the new Ferrite and BasaltStone now cover
        // the drill exactly.
        Assert.Equal(0, world.PlayerInventory(1).CountOf(ItemType.CastIron));
        Assert.Empty(world.MissingFor(1, drill));
        // Of the 3 girders and 5 Ferrite put into the rig, only the girders count as analysable.
        world.Run(Place(Drill, depot.Centre.X - 1, depot.Centre.Z - 1), Put(0, 0, ItemType.StructuralGirder, 3), Put(0, 0, ItemType.Ferrite, 5));
        Assert.NotNull(world.DrillOn(depot));
        Assert.Equal(0, world.PlayerInventory(1).CountOf(ItemType.BasaltStone));
        // The rig takes what it can analyse: a girder is worth 5 Structural Telemetry, Ferrite nothing.
        Assert.Equal(3, world.At<AnalysisRigEntity>(0, 0).Buffered);
        world.Steps(180);
        // 3 girders at 5 Structural Telemetry each give 15 telemetry after 180 ticks.
        Assert.Equal(15, world.Telemetry);

        Assert.Equal(PlacementResult.Locked, world.CheckPlacement(Def(Splitter), new GridPos(5, 5)));
        // Player 1 spends all 15 telemetry on node 1, which unlocks the Splitter.
        world.Run(new UnlockNodeCommand(1, 1));
        Assert.True(world.IsNodeUnlocked(1));
        Assert.Equal(0, world.Telemetry);
        Assert.Equal(PlacementResult.Ok, world.CheckPlacement(Def(Splitter), new GridPos(5, 5)));
    }

    [Fact]
    public void UnlockProblemsAndFreeUnlocks()
    {
        var world = NewWorld(power: false, matrix: true);
        var logistics = BlueprintMatrix.Find(1);
        // Node 1 costs 15 telemetry, and the message reports the current amount.
        Assert.Equal("Needs 15 Structural Telemetry (0 now).", world.UnlockProblem(logistics));
        Assert.Equal("Needs Logistics I first.", world.UnlockProblem(BlueprintMatrix.Find(4)));
        Assert.Null(BlueprintMatrix.Find(99));
        // Both unlocks fail: node 1 for lack of telemetry, and node 99 because Find returns no
        // node for it.
        world.Run(new UnlockNodeCommand(1, 1), new UnlockNodeCommand(1, 99));
        Assert.False(world.IsNodeUnlocked(1));

        // From the system player a node comes free, with everything it needs.
        world.Run(new UnlockNodeCommand(0, 13));
        // The free unlock of node 13 also unlocks its whole chain of prerequisites. Node 4 is not
        // in that chain, and no telemetry is spent.
        foreach (var id in new[] { 13, 10, 11, 5, 9, 1, 6, 8, 2, 7, 3 }) Assert.True(world.IsNodeUnlocked(id));
        Assert.False(world.IsNodeUnlocked(4));
        Assert.Equal(0, world.Telemetry);
        Assert.Equal("Already unlocked.", world.UnlockProblem(logistics));
        // Unlocking nodes also makes their buildings and recipes usable, here the FreightArray and
        // recipe 30.
        Assert.True(world.IsUnlocked(Def(FreightArray)));
        Assert.True(world.IsLearned(world.Definitions.SelectMany(d => d.Recipes).First(r => r.Id == 30)));

        // Telemetry alone is not enough where a node also asks for licences.
        world.Run(new SetUnlimitedMaterialsCommand(0, 1, true), Give(ItemType.MicroLogicBoard, 25));
        world.Run(Place(Rig, 0, 0));
        world.Run(Put(0, 0, ItemType.MicroLogicBoard, 25));
        world.Steps(25 * 60);
        // 25 boards over 25 × 60 ticks give 250 telemetry, 10 for each board.
        Assert.Equal(250, world.Telemetry);
        Assert.Equal("Needs 2 Requisition Licenses (0 now): finish Colony Supply Contracts.", world.UnlockProblem(BlueprintMatrix.Find(17)));
        // Node 17 also needs 2 licences, so the unlock fails and the 250 telemetry stay unspent.
        world.Run(new UnlockNodeCommand(1, 17));
        Assert.False(world.IsNodeUnlocked(17));
        Assert.Equal(250, world.Telemetry);
    }
}

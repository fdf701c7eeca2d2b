/*
 * Checks crafters: a kiln working its recipe from input the player puts in, recipe switches that
 * return inputs, and the status reasons a crafter reports. Status returns only the reason from
 * GetStatus and is shared with FluidTests.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class CraftingTests
{
    [Fact]
    public void KilnTurnsItsInputIntoOutputAtTheRecipesPace()
    {
        var world = NewWorld(power: false);
        // Player 1 gets 2 Ferrite and 5 Cuprite, and the empty kiln reports Idle while waiting for
        // input.
        world.Run(Place(Kiln, 0, 0), Give(ItemType.Ferrite, 2), Give(ItemType.Cuprite, 5));
        var kiln = world.At<CrafterEntity>(0, 0);
        Assert.Equal(MachineStatus.Idle, kiln.GetStatus(world, out var reason));
        Assert.Equal(StatusReason.WaitingForInput, reason);

        // Both puts go to the Input section, but only the Ferrite is accepted.
        world.Run(Put(0, 0, ItemType.Ferrite, 2, ContainerSection.Input), Put(0, 0, ItemType.Cuprite, 5, ContainerSection.Input));
        // The recipe uses Ferrite, so Cuprite stays with the player.
        Assert.Equal(5, world.PlayerInventory(1).CountOf(ItemType.Cuprite));
        Assert.Equal(MachineStatus.Working, kiln.GetStatus(world, out reason));
        Assert.Equal(StatusReason.None, reason);
        // Cast Iron takes 120 ticks at full power; the first run started on the tick the ore went in.
        world.Steps(118);
        // The put tick plus 118 steps is 119 ticks, one short of 120, so there is no output yet;
        // the next step finishes the first run.
        Assert.Equal(0, kiln.OutputCount(ItemType.CastIron));
        world.Step();
        Assert.Equal(1, kiln.OutputCount(ItemType.CastIron));
        // Both Ferrite have left the input: one went into the finished run and the second into the
        // run that just started.
        Assert.Equal(0, kiln.InputCount(ItemType.Ferrite));
        // Another 120 ticks finish the second run, after which the kiln waits for input again.
        world.Steps(120);
        Assert.Equal(2, world.Stats.Produced(ItemType.CastIron));
        Assert.Equal(2, world.Stats.Consumed(ItemType.Ferrite));
        Assert.Equal(StatusReason.WaitingForInput, Status(world, kiln));

        // The take is addressed to cell (1, 1) and reaches the kiln at (0, 0); asking for 5
        // returns only the 2 there and empties it.
        world.Run(new MoveItemsCommand(1, new GridPos(1, 1), true, ItemType.CastIron, 5, ContainerSection.Output));
        Assert.Equal(2, world.PlayerInventory(1).CountOf(ItemType.CastIron));
        Assert.Equal(0, kiln.TotalHeld);

        world.Run(new SetRecipeCommand(1, new GridPos(0, 0), 2), Put(0, 0, ItemType.Cuprite, 5, ContainerSection.Input));
        world.Steps(120);
        Assert.Equal(1, kiln.OutputCount(ItemType.RefinedCopper));
        // A recipe of another machine is refused.
        world.Run(new SetRecipeCommand(1, new GridPos(0, 0), 10));
        Assert.Equal(2, kiln.Recipe.Id);
    }

    [Fact]
    public void SwitchingRecipesMidRunGivesTheInputsBack()
    {
        var world = NewWorld(power: false);
        world.Run(Place(Kiln, 0, 0), Give(ItemType.Ferrite, 3));
        world.Run(Put(0, 0, ItemType.Ferrite, 3));
        var kiln = world.At<CrafterEntity>(0, 0);
        // Two of the three Ferrite remain in the input, because the third went into the run that
        // started.
        Assert.Equal(2, kiln.InputCount(ItemType.Ferrite));
        world.Run(new SetRecipeCommand(1, new GridPos(0, 0), 3));
        Assert.False(kiln.IsWorking);
        // After the switch all three are back in the input and no Cast Iron was made.
        Assert.Equal(3, kiln.InputCount(ItemType.Ferrite));
        Assert.Equal(0, world.Stats.Produced(ItemType.CastIron));
    }

    [Fact]
    public void StatusNamesWrongMaterialAndBlockedOutput()
    {
        var world = NewWorld(power: false);
        // A container pushes Cuprite along a belt into a kiln that smelts Ferrite.
        world.Run(Place(Container, 0, 0), Place(Belt, 0, 2), Place(Kiln, 0, 3), Give(ItemType.Cuprite, 1));
        world.Run(Put(0, 0, ItemType.Cuprite, 1));
        world.Steps(60);
        var kiln = world.At<CrafterEntity>(0, 3);
        Assert.Equal(MachineStatus.Error, kiln.GetStatus(world, out var reason));
        Assert.Equal(StatusReason.WrongMaterial, reason);
        // The refused Cuprite stays on the belt in front of the kiln.
        Assert.Single(world.At<ConveyorEntity>(0, 2).Items);

        // Copper Wire comes two a run; fifty runs fill the output buffer and the shaper stops.
        world.Run(Place(Shaper, 10, 0), Give(ItemType.RefinedCopper, 60));
        world.Run(new SetRecipeCommand(1, new GridPos(10, 0), 11), Put(10, 0, ItemType.RefinedCopper, 60));
        // This steps 55 runs of 60 ticks. Fifty runs fill the buffer and use 50 of the 60 copper,
        // leaving the 10 the next assert expects.
        world.Steps(60 * 55);
        var shaper = world.At<CrafterEntity>(10, 0);
        Assert.Equal(CrafterEntity.OutputCapacity, shaper.OutputCount(ItemType.CopperWire));
        Assert.Equal(10, shaper.InputCount(ItemType.RefinedCopper));
        Assert.Equal(MachineStatus.Idle, shaper.GetStatus(world, out reason));
        Assert.Equal(StatusReason.OutputBlocked, reason);
    }

    /// <summary>
    /// This returns only the reason from GetStatus; FluidTests uses it too.
    /// </summary>
    internal static StatusReason Status(SimWorld world, CrafterEntity crafter)
    {
        crafter.GetStatus(world, out var reason);
        return reason;
    }
}

/*
 * Checks pipe networks: pipes join a wellhead to crackers and a pump to a boiler. The tests read
 * back which entities are linked, how many crackers a wellhead feeds, and what happens when one
 * line mixes both sources.
 */
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class FluidTests
{
    [Fact]
    public void PipesCarryCrudeToACrackerAndWaterToABoiler()
    {
        var world = NewWorld(power: false);
        // Nothing is piped yet, so the unconnected state can be checked first.
        world.Run(Place(Wellhead, 6, -12), Place(Cracker, 10, -12), Place(Boiler, 0, 0), Place(Pump, 4, 1));
        var wellhead = world.At<WellheadEntity>(6, -12);
        var cracker = world.At<CrafterEntity>(10, -12);
        var boiler = world.At<StokerBoilerEntity>(0, 0);
        Assert.Equal(ItemType.CrudeHydrocarbons, wellhead.Depot.Resource);
        Assert.Equal(StatusReason.NoCrude, CraftingTests.Status(world, cracker));
        Assert.False(boiler.HasWater);

        // The pipes at (8, -12) and (9, -12) join the wellhead to the cracker, and the one at (3,
        // 1) joins the boiler to the pump.
        world.Run(Place(Pipe, 8, -12), Place(Pipe, 9, -12), Place(Pipe, 3, 1));
        Assert.Same(wellhead, cracker.CrudeSource);
        Assert.Equal(1, wellhead.Feeding);
        Assert.True(boiler.HasWater);
        Assert.Same(boiler, world.At<WellPumpEntity>(4, 1).Boiler);
        Assert.Equal(StatusReason.None, CraftingTests.Status(world, cracker));
        // The cracker's first recipe makes Synthetic Polymer from crude alone, one every 120 ticks.
        world.Steps(239);
        // The pipe tick plus 239 steps gives 240 ticks, which is two 120-tick runs.
        Assert.Equal(2, world.Stats.Produced(ItemType.SyntheticPolymer));
    }

    [Fact]
    public void AWellheadFeedsAsManyCrackersAsItsDepotAllowsAndNeverABoiler()
    {
        var world = NewWorld(power: false);
        world.Run(Place(Wellhead, 6, -12), Place(Cracker, 9, -12), Place(Cracker, 9, -9), Place(Cracker, 9, -6));
        // The pipe column at x 8, from z -12 to -5, reaches all three crackers.
        for (var z = -12; z <= -5; z++) world.Run(Place(Pipe, 8, z));
        var wellhead = world.At<WellheadEntity>(6, -12);
        // A rich depot gives 60 a minute, a thirtieth of which is two crackers' worth.
        Assert.Equal(2, wellhead.Capacity);
        Assert.Equal(2, wellhead.Feeding);
        Assert.NotNull(world.At<CrafterEntity>(9, -12).CrudeSource);
        Assert.NotNull(world.At<CrafterEntity>(9, -9).CrudeSource);
        // The third cracker is beyond the wellhead's capacity of two and gets no source.
        Assert.Null(world.At<CrafterEntity>(9, -6).CrudeSource);

        // A line that reaches both a pump and a wellhead carries neither water nor crude.
        world.Run(Place(Boiler, 0, -15), Place(Pump, 4, -14), Place(Cracker, 5, -15));
        // This row at z -13 touches the pipe at (8, -13), merging the new pump and cracker into
        // the wellhead's line.
        for (var x = 3; x <= 7; x++) world.Run(Place(Pipe, x, -13));
        Assert.False(world.At<StokerBoilerEntity>(0, -15).HasWater);
        Assert.Null(world.At<WellPumpEntity>(4, -14).Boiler);
        Assert.Null(world.At<CrafterEntity>(5, -15).CrudeSource);
        // The merge also cuts off a cracker that was fed before, and Feeding drops to 0.
        Assert.Null(world.At<CrafterEntity>(9, -12).CrudeSource);
        Assert.Equal(0, wellhead.Feeding);
    }
}

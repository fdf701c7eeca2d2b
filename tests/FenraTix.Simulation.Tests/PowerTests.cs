/*
 * Tests the power system. Boilers, steam plants, fusion cores, solar panels with batteries, hydro
 * turbines and geothermal plants feed grids through cables. Each grid compares supply with demand
 * and gives all of its consumers the same satisfaction in permille. Cables use a limited number of
 * connection points per building, have a reach limit and cost copper wire when building costs
 * apply. Off the grid, drills always run hand-cranked, and kilns only in a world with building
 * costs.
 */
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Power;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class PowerTests
{
    [Fact]
    public void BoilerWithAWellPumpPowersTheMachinesCabledToIt()
    {
        var world = NewWorld();
        // The second boiler's pump at (10,10) is too far from it, so that boiler lacks water and
        // the pump reports NotConnected.
        world.Run(Place(Boiler, 0, 0), Place(Pump, 3, 1), Place(Kiln, 6, 0), Place(Boiler, 0, 10), Place(Pump, 10, 10),
            Give(ItemType.Ferrite, 5), Give(ItemType.AnthraciteCoal, 3));
        world.Run(Cable(0, 0, 6, 0), Put(6, 0, ItemType.Ferrite, 5));
        var boiler = world.At<StokerBoilerEntity>(0, 0);
        var kiln = world.At<CrafterEntity>(6, 0);
        // A single cable puts the boiler and the kiln on one grid. Without fuel the boiler gives
        // nothing and the kiln has no power.
        var grid = world.Power.GridOf(kiln);
        Assert.Same(grid, world.Power.GridOf(boiler));
        Assert.Equal(StatusReason.NoFuel, Status(boiler));
        Assert.Equal(StatusReason.NoPower, CraftingTests.Status(world, kiln));
        Assert.Equal(StatusReason.NoWater, Status(world.At<StokerBoilerEntity>(0, 10)));
        world.At<WellPumpEntity>(10, 10).GetStatus(out var pumpReason);
        Assert.Equal(StatusReason.NotConnected, pumpReason);

        world.Run(Put(0, 0, ItemType.AnthraciteCoal, 3));
        // Fuel counts 2 of the 3 coal put in, and after 120 ticks exactly one coal is counted as
        // consumed.
        Assert.Equal(2, boiler.Fuel);
        Assert.Equal(BuildingDefinitions.StokerBoilerKw, world.Power.GridOf(kiln).CapacityKw);
        Assert.Equal(BuildingDefinitions.BlastKilnKw, world.Power.GridOf(kiln).DemandKw);
        Assert.Equal(1000, kiln.PowerSatisfaction);
        Assert.Equal(StatusReason.None, Status(boiler));
        // The boiler's capacity is its full rating, but its output equals the single kiln's
        // demand, and the kiln gets 1000 permille.
        Assert.Equal(BuildingDefinitions.BlastKilnKw, boiler.OutputKw);
        world.Steps(120);
        Assert.Equal(1, kiln.OutputCount(ItemType.CastIron));
        Assert.Equal(1, world.Stats.Consumed(ItemType.AnthraciteCoal));
    }

    [Fact]
    public void CablesKeepToReachPointsAndTheirWireCost()
    {
        var world = NewWorld(matrix: true);
        // Player 0 unlocks node 2 at no cost, and the 2 copper wire pay for exactly one cable.
        world.Run(Give(ItemType.BasaltStone, 150), Give(ItemType.CopperWire, 2), Give(ItemType.CastIron, 5), new UnlockNodeCommand(0, 2));
        world.Run(Place(Kiln, 0, 0), Place(Kiln, 4, 0), Place(Kiln, 0, 4), Place(Kiln, 13, 0), Place(Kiln, 14, 4), Place(Crate, 8, 8));
        var (a, b, c, d, e) = (world.At<CrafterEntity>(0, 0), world.At<CrafterEntity>(4, 0), world.At<CrafterEntity>(0, 4),
            world.At<CrafterEntity>(13, 0), world.At<CrafterEntity>(14, 4));
        Assert.Equal("A Crate takes no cables.", PowerSystem.CableProblem(a, world.At<CrateEntity>(8, 8)));
        Assert.Equal("Too far: this cable can be at most 12 cells long.", PowerSystem.CableProblem(a, e));
        // d's origin lies 13 cells from a's yet the cable passes, so the 12-cell limit is not
        // measured between origins.
        Assert.Null(PowerSystem.CableProblem(a, d));

        // A cable costs two copper wire while building costs apply.
        world.Run(new ConnectCableCommand(1, new GridPos(0, 0), 1, new GridPos(4, 0), 0));
        Assert.True(world.Power.IsPointUsed(a, 1));
        Assert.True(world.Power.TryGetCable(b, 0, out var link));
        Assert.Same(a, link.Other(b));
        Assert.Equal(1, link.PointOf(a));
        Assert.Equal(0, world.PlayerInventory(1).CountOf(ItemType.CopperWire));
        // With no wire left, this second cable is not laid.
        world.Run(new ConnectCableCommand(1, new GridPos(0, 0), 0, new GridPos(0, 4), 0));
        Assert.False(world.Power.HasCable(a, c));
        Assert.Equal("That connection point on the Blast Kiln already has a cable.", world.Power.ConnectProblem(a, 1, c, 0));
        Assert.Equal("These two are already joined by a cable.", world.Power.ConnectProblem(a, 0, b, 1));

        // Disconnecting names a by its cell (1,1) and point 1, and refunds the 2 wire.
        world.Run(new DisconnectCableCommand(1, new GridPos(1, 1), 1));
        Assert.False(world.Power.HasCable(a, b));
        Assert.Equal(2, world.PlayerInventory(1).CountOf(ItemType.CopperWire));

        // The toggle takes the next free points and a second toggle takes the cable up.
        world.Run(Cable(0, 0, 4, 0), Cable(0, 0, 0, 4), Cable(0, 0, 13, 0));
        Assert.Equal(2, world.Power.UsedPoints(a));
        Assert.False(world.Power.HasCable(a, d));
        // FreePoint on a building with every point in use still gives a point that ConnectProblem
        // rejects with the count of points.
        Assert.Equal("Every connection point on the Blast Kiln is in use (2).", world.Power.ConnectProblem(a, world.Power.FreePoint(a), d, 0));
        // Toggling with the ends reversed removes the existing a-b cable.
        world.Run(Cable(4, 0, 0, 0));
        Assert.False(world.Power.HasCable(a, b));
        Assert.Single(world.Power.Grids);
        // The remaining grid holds a and c as its 2 consumers.
        Assert.Equal(2, world.Power.Grids[0].Consumers.Count);

        // Between poles the shorter reach counts.
        world.Run(Give(ItemType.IronRod, 30), Give(ItemType.CopperWire, 20), Give(ItemType.CastIron, 4), Give(ItemType.RefinedCopper, 2));
        // Two relay towers 35 cells apart connect, but a pylon and a relay tower 30 apart do not,
        // because the pylon's 12-cell reach is the shorter one.
        world.Run(Place(RelayTower, 0, 10), Place(RelayTower, 35, 10), Place(Pylon, 0, 20), Place(RelayTower, 30, 20));
        Assert.Null(PowerSystem.CableProblem(world.EntityAt(new GridPos(0, 10)), world.EntityAt(new GridPos(35, 10))));
        Assert.Equal("Too far: this cable can be at most 12 cells long.",
            PowerSystem.CableProblem(world.EntityAt(new GridPos(0, 20)), world.EntityAt(new GridPos(30, 20))));
    }

    [Fact]
    public void DemandAboveSupplyLowersEveryConsumerAlike()
    {
        var world = NewWorld();
        world.Run(Place(Boiler, 0, 0), Place(Pump, 3, 0), Place(Pylon, 0, 4), Place(Pylon, 6, 4),
            Place(Kiln, -3, 6), Place(Kiln, 0, 6), Place(Kiln, 3, 6), Place(Kiln, 6, 6), Place(Kiln, 9, 6),
            Give(ItemType.Ferrite, 50), Give(ItemType.AnthraciteCoal, 5));
        world.Run(Cable(0, 0, 0, 4), Cable(0, 4, -3, 6), Cable(0, 4, 0, 6), Cable(0, 4, 6, 4), Cable(6, 4, 3, 6),
            Cable(6, 4, 6, 6), Cable(6, 4, 9, 6), Put(0, 0, ItemType.AnthraciteCoal, 5),
            Put(-3, 6, ItemType.Ferrite, 10), Put(0, 6, ItemType.Ferrite, 10), Put(3, 6, ItemType.Ferrite, 10),
            Put(6, 6, ItemType.Ferrite, 10), Put(9, 6, ItemType.Ferrite, 10));
        // One tick after cabling, the boiler burns, and the grid's demand and supply are compared.
        world.Step();
        var grid = Assert.Single(world.Power.Grids);
        Assert.Equal(2, grid.Poles.Count);
        Assert.Equal(5, grid.Consumers.Count);
        Assert.Equal(5 * BuildingDefinitions.BlastKilnKw, grid.DemandKw);
        Assert.Equal(BuildingDefinitions.StokerBoilerKw, grid.SupplyKw);
        // 25000 of 30000 kW is 833 permille, for every kiln.
        Assert.Equal(833, grid.Satisfaction);
        foreach (var kiln in world.Entities.OfType<CrafterEntity>())
        {
            // Every kiln gets the same 833 permille and reports LowPower rather than NoPower.
            Assert.Equal(833, kiln.PowerSatisfaction);
            Assert.Equal(StatusReason.LowPower, CraftingTests.Status(world, kiln));
        }
    }

    [Fact]
    public void SolarChargesTheBatteryByDayAndTheBatteryCoversTheNight()
    {
        var world = NewWorld();
        world.Run(Place(Solar, 0, 0), Place(Battery, 3, 0), Place(Kiln, 5, 0), Give(ItemType.Ferrite, 5));
        world.Run(Cable(0, 0, 3, 0), Cable(3, 0, 5, 0));
        var solar = world.Entities.OfType<RenewableEntity>().Single();
        var battery = world.At<BatteryEntity>(3, 0);
        var kiln = world.At<CrafterEntity>(5, 0);
        // 14400 - 2 ticks lead to TimeOfDayPermille 500, the middle of the day, where the solar
        // panel gives 40000 kW.
        world.Steps(14400 - 2);
        Assert.Equal(500, world.TimeOfDayPermille);
        Assert.Equal(40000, solar.AvailableKw(world));
        world.Step();
        // A negative FlowKw means the battery is charging, here at its full rate.
        Assert.Equal(-BatteryEntity.RateKw, battery.FlowKw);
        Assert.True(battery.Charge > 0);

        // Half a day later the panel gives nothing and the battery has reached 1000 permille.
        world.Steps(SimWorld.DayTicks / 2 - 1);
        Assert.Equal(0, solar.AvailableKw(world));
        Assert.Equal(1000, battery.ChargePermille);
        world.Run(Put(5, 0, ItemType.Ferrite, 5));
        world.Step();
        // The battery discharges exactly the kiln's demand, and its charge drops by that amount in
        // one tick, so charge is counted in kW-ticks.
        Assert.Equal(BuildingDefinitions.BlastKilnKw, battery.FlowKw);
        Assert.Equal(1000, kiln.PowerSatisfaction);
        Assert.Equal(BatteryEntity.CapacityKwTicks - BuildingDefinitions.BlastKilnKw, battery.Charge);
    }

    [Fact]
    public void SteamPlantsAndFusionCoresBurnOnlyTheirOwnFuel()
    {
        var world = NewWorld();
        world.Run(Place(SteamPlant, 0, 0), Place(Pump, 3, 0), Place(Kiln, 5, 0),
            Place(FusionCore, 0, 10), Place(Pump, 5, 10), Place(Kiln, 7, 10),
            Give(ItemType.PressurizedFuel, 1), Give(ItemType.IridiumBillet, 1), Give(ItemType.AnthraciteCoal, 2));
        world.Run(Cable(0, 0, 5, 0), Cable(0, 10, 7, 10), Put(0, 0, ItemType.AnthraciteCoal, 1), Put(0, 10, ItemType.AnthraciteCoal, 1),
            Put(0, 0, ItemType.PressurizedFuel, 1), Put(0, 10, ItemType.IridiumBillet, 1));
        world.Step();
        // The 2 coal stay with player 1, because neither plant accepts coal.
        Assert.Equal(2, world.PlayerInventory(1).CountOf(ItemType.AnthraciteCoal));
        // Each plant burns its one fuel item in the first tick: the steam plant gives 120000 kW
        // and the fusion core 1200000 kW.
        Assert.Equal(120000, world.Power.GridOf(world.At<CrafterEntity>(5, 0)).CapacityKw);
        Assert.Equal(1200000, world.Power.GridOf(world.At<CrafterEntity>(7, 10)).CapacityKw);
        Assert.Equal(1, world.Stats.Consumed(ItemType.PressurizedFuel));
        Assert.Equal(1, world.Stats.Consumed(ItemType.IridiumBillet));
    }

    [Fact]
    public void HydroTurbinesAndGeothermalPlantsRunAtTheirRatings()
    {
        var world = NewWorld();
        var map = world.Map;
        // A turbine in a river gives more the more water lies around it.
        int Expected(GridPos origin)
        {
            // Counts the water cells in the 10 × 10 window from origin - 4 to origin + 5 on each
            // axis.
            var wet = 0;
            for (var x = origin.X - 4; x < origin.X + 6; x++)
            for (var z = origin.Z - 4; z < origin.Z + 6; z++)
                wet += map.IsWater(new GridPos(x, z)) ? 1 : 0;
            // Each wet cell past 16, up to 64 of them, adds a share of 35000 kW on top of 45000.
            // For example, 48 wet cells give 32 extra, 45000 + 35000 × 32 / 64 = 62500, and 80 or
            // more give 80000.
            return 45000 + 35000 * Math.Min(64, Math.Max(0, wet - 16)) / 64;
        }
        var first = new GridPos(-1328, 15);
        world.Run(Place(Turbine, first.X, first.Z));
        var second = world.FirstFree(Turbine, first, 8);
        world.Run(Place(Turbine, second.X, second.Z));
        world.Run(Cable(first.X, first.Z, second.X, second.Z));
        var turbine = world.At<HydroTurbineEntity>(first.X, first.Z);
        Assert.Equal(Expected(first), turbine.OutputKw);
        // The grid's capacity is the sum of both turbines' outputs.
        Assert.Equal(Expected(first) + Expected(second), world.Power.GridOf(turbine).CapacityKw);

        // A geothermal plant needs its hidden vent scanned first.
        var vent = map.DepotsInChunk(-2, -7).First(d => d.Resource == ItemType.GeothermalVent);
        // Before the scan the vent does not count as a depot, so the geothermal plant is refused.
        Assert.Equal(PlacementResult.NoDepot, world.CheckPlacement(Def(Geothermal), new GridPos(-84, -445)));
        world.Run(new ScanCommand(1, vent.Centre));
        world.Run(Place(Geothermal, -84, -445));
        var kiln = world.FirstFree(Kiln, vent.Centre, 6);
        world.Run(Place(Kiln, kiln.X, kiln.Z));
        world.Run(Cable(-84, -445, kiln.X, kiln.Z));
        var plant = world.Entities.OfType<RenewableEntity>().Single();
        Assert.Same(vent, plant.Vent);
        // A single RenewableEntity remains, the plant, which is bound to the vent and gives 200000
        // kW.
        Assert.Equal(200000, world.Power.GridOf(plant).CapacityKw);
        // One vent carries one plant.
        var other = (from z in Enumerable.Range(vent.Centre.Z - 6, 13) from x in Enumerable.Range(vent.Centre.X - 6, 13) select new GridPos(x, z))
            .First(o => world.DepotUnder(Def(Geothermal), o) == vent &&
                        world.CheckPlacement(Def(Geothermal), o) is not (PlacementResult.Occupied or PlacementResult.NotFlat or PlacementResult.Water));
        // The search scans 13 × 13 cells around the vent for a site over the same vent that is not
        // refused for terrain or overlap, and there the only refusal left is DepotTaken.
        Assert.Equal(PlacementResult.DepotTaken, world.CheckPlacement(Def(Geothermal), other));
    }

    [Fact]
    public void HandCrankedMachinesWorkSlowlyOffTheGrid()
    {
        var world = NewWorld();
        var depot = world.StartDepot(ItemType.Ferrite);
        world.Run(Place(Drill, depot.Centre.X - 1, depot.Centre.Z - 1), Place(Kiln, 0, 0), Give(ItemType.Ferrite, 1));
        world.Run(Put(0, 0, ItemType.Ferrite, 1));
        // A hand-cranked drill keeps a quarter of full power: one item every 240 ticks.
        world.Steps(598);
        Assert.Equal(2, world.Stats.Produced(ItemType.Ferrite));
        Assert.Equal(MachineStatus.Idle, world.DrillOn(depot).GetStatus(world, out var reason));
        Assert.Equal(StatusReason.NoPower, reason);
        // Without building costs a kiln cannot be cranked and makes nothing off the grid.
        var kiln = world.At<CrafterEntity>(0, 0);
        Assert.Equal(0, kiln.PowerSatisfaction);
        Assert.Equal(StatusReason.NoPower, CraftingTests.Status(world, kiln));
        Assert.Equal(0, world.Stats.Produced(ItemType.CastIron));

        var paying = NewWorld(matrix: true);
        paying.Run(new SetUnlimitedMaterialsCommand(0, 1, true), Give(ItemType.Ferrite, 1));
        paying.Run(Place(Kiln, 0, 0));
        paying.Run(Put(0, 0, ItemType.Ferrite, 1));
        var cranked = paying.At<CrafterEntity>(0, 0);
        // With building costs on, the kiln off the grid reports HandCranked instead of NoPower.
        Assert.Equal(StatusReason.HandCranked, CraftingTests.Status(paying, cranked));
        paying.Steps(478);
        Assert.Equal(0, cranked.OutputCount(ItemType.CastIron));
        // The first cast iron appears on exactly the 479th tick, not the 478th.
        paying.Step();
        Assert.Equal(1, cranked.OutputCount(ItemType.CastIron));
    }

    /// <summary>
    /// Discards GetStatus's return value and keeps only the reason, so the boiler tests compare a
    /// StatusReason alone.
    /// </summary>
    private static StatusReason Status(StokerBoilerEntity boiler)
    {
        boiler.GetStatus(out var reason);
        return reason;
    }
}

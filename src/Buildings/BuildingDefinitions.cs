/*
 * Builds the fixed catalogue of building definitions that the simulation places, together with the
 * power and cable figures those definitions share. CreatePrototypeSet returns a new array in which
 * each entry's position equals its Id, 0 through 38, and BuildCosts.Of prices buildings by those
 * same ids. The private helpers produce the port layouts. InAndOut pairs one back input with one
 * front output in a chosen column, BackInputs puts an input on every back column, and
 * ContainerPorts gives a two-column face two lanes each way. Stack shortens the ItemStack
 * arguments that Recipe takes.
 */
using System.Collections.Generic;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Buildings
{
    /// <summary>
    /// The prototype building set from spec section 3.1. This is authored data for
    /// the game rather than a test fixture, so it lives under Simulation instead of Tests.
    /// </summary>
    public static class BuildingDefinitions
    {
        /// <summary>
        /// Passed as the Drill's powerUseKw. Because the consumer figures in this block are public
        /// constants, other code can read the same number the definition carries instead of
        /// repeating it.
        /// </summary>
        public const int DrillKw = 4000;
        /// <summary>
        /// Passed as the Blast Kiln's powerUseKw. At 6000 it is double the Shaper's 3000, even
        /// though both are 2-cell processing machines with the same InAndOut(0) ports.
        /// </summary>
        public const int BlastKilnKw = 6000;
        /// <summary>
        /// Passed as the Shaper's powerUseKw. WellheadKw holds the same 3000 but is a separate
        /// constant, so changing one leaves the other alone.
        /// </summary>
        public const int ShaperKw = 3000;
        /// <summary>
        /// Passed as the Assembler's powerUseKw. It is the largest draw in this block and belongs
        /// to the only machine whose recipes take two or three inputs.
        /// </summary>
        public const int AssemblerKw = 8000;
        /// <summary>
        /// Passed as the Prototype Analysis Rig's powerUseKw. The rig takes items through a single
        /// back input in column 0 and lists no recipes.
        /// </summary>
        public const int AnalysisRigKw = 2000;
        /// <summary>
        /// Passed as the Wellhead's powerUseKw. The Wellhead definition has no ports and no
        /// recipes, so power draw and cable points are its only machine figures.
        /// </summary>
        public const int WellheadKw = 3000;
        /// <summary>
        /// Passed as the Cracker's powerUseKw. The Cracker's two recipes are built with no inputs,
        /// so its only port is a front output.
        /// </summary>
        public const int CrackerKw = 5000;
        /// <summary>
        /// Unlike the figures above, this one is an output: it is passed as the Stoker Boiler's
        /// powerOutputKw. Against DrillKw, one boiler covers 25000 / 4000 = 6 drills with 1000 kW
        /// to spare.
        /// </summary>
        public const int StokerBoilerKw = 25000;

        /// <summary>
        /// Passed as the Pylon's cablePoints, so one pylon can hold four cables, twice the two that
        /// a machine takes.
        /// </summary>
        public const int PylonCablePoints = 4;
        /// <summary>
        /// Passed as the Relay Tower's cablePoints. That is twice a Pylon's, and it goes with a
        /// poleReach of 40 against the Pylon's 12.
        /// </summary>
        public const int RelayTowerCablePoints = 8;
        /// <summary>
        /// Given to every definition with a nonzero power use or output, and to the Lithium
        /// Battery. Every other non-pole definition keeps the constructor's default of 0 cable
        /// points.
        /// </summary>
        public const int MachineCablePoints = 2;
        public const int HydroTurbineMinKw = 45000;
        /// <summary>
        /// Passed as the Run-of-River Turbine's powerOutputKw, so the definition records
        /// HydroTurbineMaxKw rather than HydroTurbineMinKw.
        /// </summary>
        public const int HydroTurbineMaxKw = 80000;

        /// <summary>
        /// Allocates the whole set anew on every call, so two calls return distinct but equal
        /// definitions. Each entry sits at the index equal to its Id; appending new entries with
        /// the next id in order keeps that true.
        /// </summary>
        public static IReadOnlyList<BuildingDefinition> CreatePrototypeSet()
        {
            // Entries that leave out ports, recipes or power arguments get empty arrays and zeros
            // from the constructor. The two ramps are Conveyor kind with rise +1 and -1, and the
            // Pipe Riser is Pipe kind with rise 1, so all three report both IsRamp and
            // CanBeElevated. On odd-width faces the ports sit in the middle: column 1 of 3 for the
            // Drill, Stoker Boiler and Steam Plant, and column 2 of 5 for the Fusion Core. As an
            // example, Blast Kiln recipe 1 turns one Ferrite into one CastIron over 120 ticks.
            return new[]
            {
                new BuildingDefinition(
                    id: 0,
                    name: "Beltway",
                    kind: BuildingKind.Conveyor,
                    size: 1),
                new BuildingDefinition(
                    id: 1,
                    name: "Crate",
                    kind: BuildingKind.Crate,
                    size: 1),
                new BuildingDefinition(
                    id: 2,
                    name: "Drill",
                    kind: BuildingKind.Drill,
                    size: 3,
                    ports: new[] { new PortDefinition(PortFlow.Output, PortSide.Front, 1) },
                    powerUseKw: DrillKw,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(
                    id: 3,
                    name: "Blast Kiln",
                    kind: BuildingKind.Smelter,
                    size: 2,
                    ports: InAndOut(0),
                    recipes: new[]
                    {
                        new Recipe(1, 120, Stack(ItemType.CastIron), Stack(ItemType.Ferrite)),
                        new Recipe(2, 120, Stack(ItemType.RefinedCopper), Stack(ItemType.Cuprite)),
                        new Recipe(3, 120, Stack(ItemType.FusedGlass), Stack(ItemType.SilicaSand)),
                        new Recipe(4, 180, Stack(ItemType.IndustrialConcrete), Stack(ItemType.BasaltStone, 2)),
                        new Recipe(5, 180, Stack(ItemType.Duralumin), Stack(ItemType.Bauxite, 2)),
                        new Recipe(6, 180, Stack(ItemType.LithiumCarbonate), Stack(ItemType.LithiaBrine, 2)),
                        new Recipe(7, 240, Stack(ItemType.IridiumBillet), Stack(ItemType.Iridium))
                    },
                    powerUseKw: BlastKilnKw,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(
                    id: 4,
                    name: "Shaper",
                    kind: BuildingKind.Shaper,
                    size: 2,
                    ports: InAndOut(0),
                    recipes: new[]
                    {
                        new Recipe(10, 60, Stack(ItemType.IronRod), Stack(ItemType.CastIron)),
                        new Recipe(11, 60, Stack(ItemType.CopperWire, 2), Stack(ItemType.RefinedCopper)),
                        new Recipe(12, 120, Stack(ItemType.RolledSteelPlate), Stack(ItemType.TemperedSteel))
                    },
                    powerUseKw: ShaperKw,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(
                    id: 5,
                    name: "Assembler",
                    kind: BuildingKind.Assembler,
                    size: 3,
                    ports: InAndOut(1),
                    recipes: new[]
                    {
                        new Recipe(20, 180, Stack(ItemType.TemperedSteel), Stack(ItemType.CastIron), Stack(ItemType.AnthraciteCoal)),
                        new Recipe(21, 240, Stack(ItemType.StructuralGirder), Stack(ItemType.RolledSteelPlate), Stack(ItemType.IronRod, 2)),
                        new Recipe(22, 240, Stack(ItemType.MicroLogicBoard), Stack(ItemType.CopperWire, 2), Stack(ItemType.FusedGlass)),
                        new Recipe(23, 300, Stack(ItemType.BatteryCell), Stack(ItemType.LithiumCarbonate), Stack(ItemType.CopperWire, 2), Stack(ItemType.Duralumin)),
                        new Recipe(24, 360, Stack(ItemType.SuperconductingCore), Stack(ItemType.IridiumBillet), Stack(ItemType.MicroLogicBoard), Stack(ItemType.CopperWire, 2))
                    },
                    powerUseKw: AssemblerKw,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(
                    id: 6,
                    name: "Splitter",
                    kind: BuildingKind.Splitter,
                    size: 1),
                new BuildingDefinition(
                    id: 7,
                    name: "Merger",
                    kind: BuildingKind.Merger,
                    size: 1),
                new BuildingDefinition(
                    id: 8,
                    name: "Pylon",
                    kind: BuildingKind.PowerPole,
                    size: 1,
                    poleReach: 12,
                    cablePoints: PylonCablePoints),
                new BuildingDefinition(
                    id: 9,
                    name: "Relay Tower",
                    kind: BuildingKind.PowerPole,
                    size: 1,
                    poleReach: 40,
                    cablePoints: RelayTowerCablePoints),
                new BuildingDefinition(
                    id: 10,
                    name: "Stoker Boiler",
                    kind: BuildingKind.StokerBoiler,
                    size: 3,
                    ports: new[] { new PortDefinition(PortFlow.Input, PortSide.Back, 1) },
                    powerOutputKw: StokerBoilerKw,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(
                    id: 11,
                    name: "Well Pump",
                    kind: BuildingKind.WellPump,
                    size: 1),
                // A standalone sloped walkway (4.1/4.6): it IS the slope — the route up
                // the cliff — so sloping its own footprint would defeat its purpose.
                new BuildingDefinition(
                    id: 12,
                    name: "Ramp Up",
                    kind: BuildingKind.Conveyor,
                    size: 1,
                    rise: 1),
                new BuildingDefinition(
                    id: 13,
                    name: "Ramp Down",
                    kind: BuildingKind.Conveyor,
                    size: 1,
                    rise: -1),
                new BuildingDefinition(
                    id: 14,
                    name: "Container",
                    kind: BuildingKind.Container,
                    size: 2,
                    ports: new[] {
                        new PortDefinition(PortFlow.Input, PortSide.Back, 0),
                        new PortDefinition(PortFlow.Input, PortSide.Back, 1),
                        new PortDefinition(PortFlow.Output, PortSide.Front, 0),
                        new PortDefinition(PortFlow.Output, PortSide.Front, 1)
                    }),
                // Fluid infrastructure (4.3).
                new BuildingDefinition(
                    id: 15,
                    name: "Pipe",
                    kind: BuildingKind.Pipe,
                    size: 1),
                // Level-changing fluid route (4.3).
                new BuildingDefinition(
                    id: 16,
                    name: "Pipe Riser",
                    kind: BuildingKind.Pipe,
                    size: 1,
                    rise: 1),
                new BuildingDefinition(
                    id: 17,
                    name: "Foundation",
                    kind: BuildingKind.Foundation,
                    size: 1),
                new BuildingDefinition(
                    id: 18,
                    name: "Prototype Analysis Rig",
                    kind: BuildingKind.AnalysisRig,
                    size: 2,
                    ports: new[]
                    {
                        new PortDefinition(PortFlow.Input, PortSide.Back, 0)
                    },
                    powerUseKw: AnalysisRigKw,
                    cablePoints: MachineCablePoints),
                // Surface connector for an underwater oil field (5.5).
                new BuildingDefinition(
                    id: 19,
                    name: "Wellhead",
                    kind: BuildingKind.Wellhead,
                    size: 2,
                    powerUseKw: WellheadKw,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(
                    id: 20,
                    name: "Cracker",
                    kind: BuildingKind.Cracker,
                    size: 2,
                    ports: new[] { new PortDefinition(PortFlow.Output, PortSide.Front, 0) },
                    recipes: new[]
                    {
                        new Recipe(30, 120, Stack(ItemType.SyntheticPolymer)),
                        new Recipe(31, 90, Stack(ItemType.PressurizedFuel))
                    },
                    powerUseKw: CrackerKw,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(21, "Rail", BuildingKind.Rail, 1),
                new BuildingDefinition(22, "Rail Signal", BuildingKind.RailSignal, 1),
                new BuildingDefinition(
                    id: 23,
                    name: "Loading Station",
                    kind: BuildingKind.LoadingStation,
                    size: 2,
                    ports: ContainerPorts()),
                new BuildingDefinition(
                    id: 24,
                    name: "Unloading Station",
                    kind: BuildingKind.UnloadingStation,
                    size: 2,
                    ports: ContainerPorts()),
                new BuildingDefinition(
                    id: 25,
                    name: "Locomotive",
                    kind: BuildingKind.Locomotive,
                    size: 1),
                new BuildingDefinition(
                    id: 26,
                    name: "Run-of-River Turbine",
                    kind: BuildingKind.HydroTurbine,
                    size: 2,
                    powerOutputKw: HydroTurbineMaxKw,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(
                    id: 27,
                    name: "Cargo Dropship Pad",
                    kind: BuildingKind.DropshipPad,
                    size: 3,
                    ports: BackInputs(3)),
                new BuildingDefinition(
                    id: 28,
                    name: "Orbital Freight Array",
                    kind: BuildingKind.FreightArray,
                    size: 5,
                    ports: BackInputs(5)),
                // The central power path for an outpost with no helium well and
                // no river, burning the coal chain (10.7).
                new BuildingDefinition(
                    id: 29,
                    name: "High-Pressure Steam Plant",
                    kind: BuildingKind.SteamPlant,
                    size: 3,
                    ports: new[] { new PortDefinition(PortFlow.Input, PortSide.Back, 1) },
                    powerOutputKw: 120000,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(
                    id: 30,
                    name: "Solar Array",
                    kind: BuildingKind.SolarArray,
                    size: 2,
                    powerOutputKw: 40000,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(31, "Lithium Battery", BuildingKind.Battery, 1,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(32, "Geothermal Plant", BuildingKind.GeothermalPlant, 3,
                    powerOutputKw: 200000,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(
                    id: 33,
                    name: "Fusion Core",
                    kind: BuildingKind.FusionCore,
                    size: 5,
                    ports: new[] { new PortDefinition(PortFlow.Input, PortSide.Back, 2) },
                    // Big by design: one is the answer to the N-1 redundancy break.
                    powerOutputKw: 1200000,
                    cablePoints: MachineCablePoints),
                new BuildingDefinition(34, "Belt Sensor", BuildingKind.BeltSensor, 1),
                new BuildingDefinition(35, "Storage Sensor", BuildingKind.StorageSensor, 1),
                new BuildingDefinition(36, "Logic Gate", BuildingKind.LogicGate, 1),
                new BuildingDefinition(37, "Sorter", BuildingKind.Sorter, 1),
                new BuildingDefinition(
                    id: 38,
                    name: "Recycler",
                    kind: BuildingKind.Recycler,
                    size: 2,
                    ports: new[]
                    {
                        new PortDefinition(PortFlow.Input, PortSide.Back, 0)
                    }),
            };
        }

        /// <summary>
        /// Puts two inputs on the back and two outputs on the front, one per column of a 2-cell
        /// face. The Loading and Unloading Stations use this, and the Container lists the same four
        /// ports inline. Inputs come first, and BuildingDefinition.TryGetPort returns the first
        /// port of a given flow, so for each flow it reports column 0.
        /// </summary>
        static PortDefinition[] ContainerPorts() => new[]
        {
            new PortDefinition(PortFlow.Input, PortSide.Back, 0),
            new PortDefinition(PortFlow.Input, PortSide.Back, 1),
            new PortDefinition(PortFlow.Output, PortSide.Front, 0),
            new PortDefinition(PortFlow.Output, PortSide.Front, 1)
        };

        /// <summary>
        /// Puts one back input on each column from 0 to size-1, so every cell of the back face
        /// accepts items. The pad passes 3 and the freight array passes 5, matching their
        /// footprints; a size of 0 would give an empty array.
        /// </summary>
        static PortDefinition[] BackInputs(int size)
        {
            PortDefinition[] ports = new PortDefinition[size];
            // Columns count left to right as the face is read, so a size of 3 places ports at
            // columns 0, 1 and 2.
            for (int column = 0; column < size; column++)
                ports[column] = new PortDefinition(PortFlow.Input, PortSide.Back, column);
            return ports;
        }

        /// <summary>
        /// Places one back input and one front output in the same column, so items pass straight
        /// through the building. The 2-cell Kiln and Shaper pass 0, and the 3-cell Assembler passes
        /// 1 for its middle cube. Callers must keep the column below the building's Size; this
        /// helper does not check it.
        /// </summary>
        static PortDefinition[] InAndOut(int column) => new[]
        {
            new PortDefinition(PortFlow.Input, PortSide.Back, column),
            new PortDefinition(PortFlow.Output, PortSide.Front, column)
        };

        /// <summary>
        /// Count defaults to 1, so Stack(ItemType.Ferrite) is one Ferrite and
        /// Stack(ItemType.CopperWire, 2) is the Shaper's two-wire output.
        /// </summary>
        static ItemStack Stack(ItemType type, int count = 1) => new ItemStack(type, count);
    }
}

using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Buildings
{
    /// <summary>The kinds of building that can be placed in the world.</summary>
    public enum BuildingKind
    {
        /// <summary>
        /// The values are given explicitly and run 0 to 34 with no gaps, so a new kind should take
        /// the next number at the end rather than slot in between.
        /// </summary>
        Conveyor = 0,
        Crate = 1,
        Drill = 2,
        Smelter = 3,
        Shaper = 4,
        Assembler = 5,
        Splitter = 6,
        Merger = 7,
        PowerPole = 8,
        StokerBoiler = 9,
        WellPump = 10,
        Container = 11,
        Pipe = 12,
        Foundation = 13,
        AnalysisRig = 14,
        Wellhead = 15,
        Cracker = 16,
        Rail = 17,
        RailSignal = 18,
        LoadingStation = 19,
        UnloadingStation = 20,
        Locomotive = 21,
        HydroTurbine = 22,
        DropshipPad = 23,
        FreightArray = 24,
        SteamPlant = 25,
        SolarArray = 26,
        Battery = 27,
        GeothermalPlant = 28,
        FusionCore = 29,
        BeltSensor = 30,
        StorageSensor = 31,
        LogicGate = 32,
        Sorter = 33,
        Recycler = 34,
    }

    /// <summary>Which way an I/O port faces relative to the building's facing.</summary>
    public enum PortSide
    {
        /// <summary>The edge in the building's facing direction.</summary>
        Front,
        /// <summary>The opposite edge.</summary>
        Back,
    }
}

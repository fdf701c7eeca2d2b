namespace FenraTix.Simulation.Items
{
    /// <summary>The kinds of item in the world. The numeric values persist inside save files,
    /// command payloads, and world snapshots — never renumber or reuse one.</summary>
    public enum ItemType
    {
        /// <summary>
        /// None = 0 is the default and stands for no item; real kinds start at 1. New kinds take
        /// the next unused number.
        /// </summary>
        None = 0,
        Ferrite = 1,
        Cuprite = 2,
        AnthraciteCoal = 3,
        BasaltStone = 4,
        SilicaSand = 5,
        CastIron = 6,
        RefinedCopper = 7,
        FusedGlass = 8,
        TemperedSteel = 9,
        IndustrialConcrete = 10,
        IronRod = 11,
        CopperWire = 12,
        RolledSteelPlate = 13,
        StructuralGirder = 14,
        MicroLogicBoard = 15,
        CrudeHydrocarbons = 16,
        SyntheticPolymer = 17,
        PressurizedFuel = 18,
        Bauxite = 19,
        LithiaBrine = 20,
        Iridium = 21,
        GeothermalVent = 22,
        Duralumin = 23,
        LithiumCarbonate = 24,
        IridiumBillet = 25,
        BatteryCell = 26,
        SuperconductingCore = 27,
    }
}

namespace FenraTix.Simulation.Entities
{
    /// <summary>Why a machine is idle or in error, so the interface can explain it.</summary>
    public enum StatusReason
    {
        /// <summary>
        /// None is 0 and so is the default; the other reasons follow in declaration order with
        /// implicit values, so new reasons go at the end.
        /// </summary>
        None,
        WaitingForInput,
        OutputBlocked,
        WrongMaterial,
        NoPower,
        LowPower,
        NoFuel,
        /// <summary>A pump built where no water occurs.</summary>
        NoWater,
        NotConnected,
        /// <summary>A machine in standby.</summary>
        Standby,
        /// <summary>No crude is available to the machine.</summary>
        NoCrude,
        /// <summary>A machine turned by hand.</summary>
        HandCranked
    }
}

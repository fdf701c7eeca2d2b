namespace FenraTix.Simulation
{
    /// <summary>Outcome of a building placement attempt — the server's decision as a value.</summary>
    public enum PlacementResult
    {
        /// <summary>
        /// Ok is the first member and so takes the value 0, the default for an unset result; every
        /// other value names a reason for refusal.
        /// </summary>
        Ok,
        OutsideWorld,
        Occupied,
        NotFlat,
        NoDepot,
        DepotTaken,
        UnknownBuilding,
        Water,
        WrongLevel,
        NeedsFoundation,
        Locked,
        CannotAfford,
        NeedsRail,
        NeedsWater,
        OnlyOne,
    }
}

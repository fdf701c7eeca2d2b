namespace FenraTix.Simulation.Entities
{
    /// <summary>The shapes a conveyor can take — straight or a curve.</summary>
    public enum ConveyorShape
    {
        /// <summary>A straight run from the cell it receives from to the cell it delivers to.</summary>
        Straight,

        /// <summary>A curve whose input comes from the left and whose output heads right.</summary>
        CurveFromLeft,

        /// <summary>A curve whose input comes from the right and whose output heads left.</summary>
        CurveFromRight
    }
}

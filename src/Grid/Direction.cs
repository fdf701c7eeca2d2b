namespace FenraTix.Simulation.Grid
{
    /// <summary>A horizontal direction in world space.</summary>
    public enum Direction
    {
        /// <summary>
        /// The order runs clockwise from North with values 0 to 3, so any code that turns a facing
        /// by adding or subtracting relies on this sequence.
        /// </summary>
        North,
        East,
        South,
        West,
    }
}

namespace FenraTix.Simulation.World
{
    /// <summary>Grade of a depot after analysis.</summary>
    public enum DepotRichness
    {
        /// <summary>A thin vein.</summary>
        Thin = 0,
        /// <summary>An ordinary vein.</summary>
        Rich = 1,
        /// <summary>A fat vein.</summary>
        Motherlode = 2,
    }
}

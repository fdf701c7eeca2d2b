namespace FenraTix.Simulation.Buildings
{
    /// <summary>Direction of an I/O port: items flow into or out of the building.</summary>
    public enum PortFlow
    {
        /// <summary>
        /// Input is 0 and Output is 1 by declaration order, so reordering these members changes
        /// their values.
        /// </summary>
        Input,
        Output,
    }
}

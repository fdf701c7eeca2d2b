namespace FenraTix.Simulation.Entities
{
    /// <summary>Whether a machine is currently doing its job.</summary>
    public enum MachineStatus
    {
        /// <summary>
        /// Working takes 0, so a default-initialised status reads as Working.
        /// </summary>
        Working,
        Idle,
        Error,
    }
}

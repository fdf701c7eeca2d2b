namespace FenraTix.Simulation.Entities
{
    /// <summary>What a logic gate computes over its input conditions. The values
    /// persist inside save files, command payloads and world snapshots — never renumber or reuse one.</summary>
    public enum LogicMode : byte
    {
        /// <summary>
        /// The values are implicit, so inserting or reordering a member renumbers every mode after
        /// it; add new modes at the end.
        /// </summary>
        And,
        Or,
        Not,
        Greater,
        Less,
        Equal,
    }
}

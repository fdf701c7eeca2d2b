using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    /// <summary>
    /// Adds a power cable between the buildings at two cells, or removes it if one is already
    /// there.
    /// </summary>
    public sealed class ToggleCableCommand : SimCommand
    {
        public ToggleCableCommand(int playerId, GridPos from, GridPos to) : base(playerId)
        {
            From = from;
            To = to;
        }

        /// <summary>Either end of the run. Which machine is "the end" is decided by the
        /// network rules, so these are interchangeable rather than a from/to pair — a
        /// drag can start anywhere. Coordinates rather than resolved buildings, so the
        /// command stays serialisable for multiplayer.</summary>
        public GridPos From { get; }
        public GridPos To { get; }

        internal override void Execute(SimWorld simulation)
        {
            // Both cells are resolved to buildings at the moment the command runs, not when it is
            // sent, so buildings removed in between resolve to whatever is there now.
            simulation.Power.ToggleCable(simulation.EntityAt(From), simulation.EntityAt(To));
        }
    }
}

/*
 * Resolves the entities at two cells and passes them to SimWorld.ToggleSignalCable. It does the
 * same for signal links that ToggleCableCommand does through Power for cables.
 */
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    public sealed class ToggleSignalCableCommand : SimCommand
    {
        public ToggleSignalCableCommand(int playerId, GridPos from, GridPos to) : base(playerId)
        {
            From = from;
            To = to;
        }

        public GridPos From { get; }
        public GridPos To { get; }

        internal override void Execute(SimWorld simulation)
        {
            simulation.ToggleSignalCable(simulation.EntityAt(From), simulation.EntityAt(To));
        }
    }
}

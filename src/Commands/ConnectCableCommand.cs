/*
 * Asks the simulation to link a numbered socket on one building to a numbered socket on another,
 * each building named by a cell it stands on.
 */
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    /// <summary>Connects a cable from a socket of one building to a socket of another.</summary>
    public sealed class ConnectCableCommand : SimCommand
    {
        public ConnectCableCommand(int playerId, GridPos from, int fromPoint, GridPos to, int toPoint)
            : base(playerId)
        {
            From = from;
            FromPoint = fromPoint;
            To = to;
            ToPoint = toPoint;
        }

        public GridPos From { get; }

        public int FromPoint { get; }

        public GridPos To { get; }

        public int ToPoint { get; }

        /// <summary>
        /// The cells are turned into entities only when the command runs, so whatever stands there
        /// at that tick gets connected.
        /// </summary>
        internal override void Execute(SimWorld simulation) =>
            simulation.ConnectCable(PlayerId, simulation.EntityAt(From), FromPoint, simulation.EntityAt(To), ToPoint);
    }
}

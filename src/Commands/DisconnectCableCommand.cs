/*
 * Asks the simulation to cut the cable at one numbered socket of the building standing on a given
 * cell.
 */
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    /// <summary>Cuts the cable at one socket of a building.</summary>
    public sealed class DisconnectCableCommand : SimCommand
    {
        public DisconnectCableCommand(int playerId, GridPos building, int point) : base(playerId)
        {
            Building = building;
            Point = point;
        }

        public GridPos Building { get; }

        public int Point { get; }

        /// <summary>
        /// The building is found from its cell only when the command runs.
        /// </summary>
        internal override void Execute(SimWorld simulation) =>
            simulation.DisconnectCable(PlayerId, simulation.EntityAt(Building), Point);
    }
}

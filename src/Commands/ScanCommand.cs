/*
 * Asks the simulation to scan around one centre cell. The issuing player's id is stored on the
 * command but not passed to Scan.
 */
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    public sealed class ScanCommand : SimCommand
    {
        public ScanCommand(int playerId, GridPos centre) : base(playerId)
        {
            Centre = centre;
        }

        public GridPos Centre { get; }

        internal override void Execute(SimWorld simulation)
        {
            simulation.Scan(Centre);
        }
    }
}

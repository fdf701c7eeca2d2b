/*
 * Requests demolition at a cell and build level, with level 0 by default. It forwards the issuing
 * player's id to SimWorld.Demolish along with them.
 */
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    public sealed class RemoveBuildingCommand : SimCommand
    {
        public RemoveBuildingCommand(int playerId, GridPos cell, int level = 0) : base(playerId)
        {
            Cell = cell;
            Level = level;
        }

        public GridPos Cell { get; }
        public int Level { get; }

        internal override void Execute(SimWorld simulation)
        {
            simulation.Demolish(PlayerId, Cell, Level);
        }
    }
}

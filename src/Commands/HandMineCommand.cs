/*
 * Asks the simulation to mine by hand at one cell for the issuing player.
 */
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    /// <summary>Mines by hand at a cell.</summary>
    public sealed class HandMineCommand : SimCommand
    {
        public HandMineCommand(int playerId, GridPos cell) : base(playerId) => Cell = cell;

        public GridPos Cell { get; }

        internal override void Execute(SimWorld simulation) => simulation.HandMine(PlayerId, Cell);
    }
}

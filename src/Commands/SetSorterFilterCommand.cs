/*
 * Sets the filter on one output of the sorter at a cell. Execute hands the output index and filter
 * value unchanged to SimWorld.SetSorterFilter, without the issuing player's id.
 */
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    public sealed class SetSorterFilterCommand : SimCommand
    {
        public SetSorterFilterCommand(int playerId, GridPos cell, int output, int filter)
            : base(playerId)
        {
            Cell = cell;
            Output = output;
            Filter = filter;
        }

        public GridPos Cell { get; }
        public int Output { get; }
        public int Filter { get; }

        internal override void Execute(SimWorld simulation)
        {
            simulation.SetSorterFilter(Cell, Output, Filter);
        }
    }
}

/*
 * Sets the mode and threshold of the logic gate at a cell by forwarding all three values unchanged
 * to SimWorld.SetGate. The issuing player's id is not passed on.
 */
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    public sealed class SetLogicGateCommand : SimCommand
    {
        public SetLogicGateCommand(int playerId, GridPos cell, LogicMode mode, int threshold)
            : base(playerId)
        {
            Cell = cell;
            Mode = mode;
            Threshold = threshold;
        }

        public GridPos Cell { get; }
        public LogicMode Mode { get; }
        public int Threshold { get; }

        internal override void Execute(SimWorld simulation)
        {
            simulation.SetGate(Cell, Mode, Threshold);
        }
    }
}

using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    /// <summary>Picks up a building and puts it down again in one move.</summary>
    public sealed class MoveBuildingCommand : SimCommand
    {
        public MoveBuildingCommand(int playerId, GridPos cell, int level, GridPos newOrigin, Direction facing)
            : base(playerId)
        {
            Cell = cell;
            Level = level;
            NewOrigin = newOrigin;
            Facing = facing;
        }

        /// <summary>Any cell the building being moved occupies.</summary>
        public GridPos Cell { get; }

        /// <summary>The level of the building being moved.</summary>
        public int Level { get; }

        /// <summary>Where its origin cell is to be once set down.</summary>
        public GridPos NewOrigin { get; }

        /// <summary>Which way round it is to stand.</summary>
        public Direction Facing { get; }

        /// <summary>
        /// The player id is not passed on, so the move is not tied to whoever issued it.
        /// </summary>
        internal override void Execute(SimWorld simulation) => simulation.TryMove(Cell, Level, NewOrigin, Facing);
    }
}

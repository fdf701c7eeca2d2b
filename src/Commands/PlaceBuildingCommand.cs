using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    /// <summary>Places a building from the definition catalogue at an origin cell.</summary>
    public sealed class PlaceBuildingCommand : SimCommand
    {
        public PlaceBuildingCommand(int playerId, int definitionId, GridPos origin, Direction facing, int level = 0)
            : base(playerId)
        {
            DefinitionId = definitionId;
            Origin = origin;
            Facing = facing;
            Level = level;
        }

        public int DefinitionId { get; }

        public GridPos Origin { get; }

        public Direction Facing { get; }

        /// <summary>The level to build on; 0 is ground level.</summary>
        public int Level { get; }

        /// <summary>
        /// The final false argument is passed unchanged to TryPlace.
        /// </summary>
        internal override void Execute(SimWorld simulation) =>
            simulation.TryPlace(DefinitionId, Origin, Facing, PlayerId, Level, false);
    }
}

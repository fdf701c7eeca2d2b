/*
 * A rail piece with no state of its own; IsSignal picks out signals by definition kind, and Update
 * does nothing.
 */
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities
{
    public sealed class RailEntity : Entity
    {
        internal RailEntity(long id, BuildingDefinition definition, GridPos origin,
            Direction facing) : base(id, definition, origin, facing)
        {
        }

        public bool IsSignal => Definition.Kind == BuildingKind.RailSignal;

        internal override void Update(SimWorld simulation)
        {
        }
    }
}

/*
 * A placed building with no state beyond the base class; its Update does nothing and it saves
 * nothing.
 */
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities
{
    public sealed class FoundationEntity : Entity
    {
        internal FoundationEntity(long id, BuildingDefinition definition,
            GridPos origin, Direction facing) : base(id, definition, origin, facing)
        {
        }

        internal override void Update(SimWorld simulation)
        {
        }
    }
}

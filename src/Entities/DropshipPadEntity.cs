using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    /// <summary>
    /// The end of the line (spec §11.14): deliveries are consumed here and checked against the current contract
    /// order. There is no output port, so material simply stacks up behind an already-satisfied contract, which
    /// is the intended bound on how much spare material can accumulate.
    /// </summary>
    public sealed class DropshipPadEntity : Entity
    {
        internal DropshipPadEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing)
            : base(id, definition, origin, facing)
        {
        }

        internal bool AcceptsAt(GridPos cell, Direction moveDirection)
            => InputAt(this, cell, moveDirection);

        /// <summary>
        /// Whether the item is taken is decided entirely by the contract book; a refused item stays
        /// on the belt.
        /// </summary>
        internal bool TryDeliver(SimWorld world, ItemType type)
            => world.Contracts.TryDeliver(type, world.Tick);

        internal static bool InputAt(Entity entity, GridPos cell, Direction moveDirection)
        {
            foreach (PortDefinition port in entity.Definition.Ports)
            {
                // Shared by other entity kinds: an input port accepts only a move in the entity's
                // facing direction into that port's inner cell.
                if (port.Flow == PortFlow.Input && moveDirection == entity.Facing && entity.PortInsideCell(port) == cell)
                {
                    return true;
                }
            }

            return false;
        }

        internal override void Update(SimWorld simulation)
        {
            // Nothing to do: the pad consumes items as they arrive at its input port.
        }
    }
}

/*
 * A pole links to another entity when the nearest cell of that entity's footprint lies within
 * reach of the pole's origin. Between two poles, the shorter of their reaches applies.
 */
using System;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities
{
    public sealed class PowerPoleEntity : Entity
    {
        internal PowerPoleEntity(long id, BuildingDefinition definition,
            GridPos origin, Direction facing) : base(id, definition, origin, facing)
        {
        }

        public int Reach => Definition.PoleReach;

        public bool CanReach(Entity other)
        {
            long linkRange = other is PowerPoleEntity pole ? Math.Min(Reach, pole.Reach) : Reach;
            // Clamps the pole's coordinate into the other footprint's span to find the nearest
            // cell; for example, span 10..12 with pole X 5 gives 10.
            int nearestX = Math.Max(other.Origin.X, Math.Min(Origin.X, other.Origin.X + other.Size - 1));
            int nearestZ = Math.Max(other.Origin.Z, Math.Min(Origin.Z, other.Origin.Z + other.Size - 1));
            long dx = nearestX - Origin.X, dz = nearestZ - Origin.Z;
            return dx * dx + dz * dz <= linkRange * linkRange;
        }

        internal override void Update(SimWorld simulation)
        {
        }
    }
}

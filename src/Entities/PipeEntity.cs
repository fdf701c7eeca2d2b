/*
 * A pipe piece spans its own Level and, when its definition has a positive Rise, also the level
 * above. IsOnLevel tests that inclusive range, and the pipe has no per-tick work.
 */
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities
{
    public sealed class PipeEntity : Entity
    {
        internal PipeEntity(long id, BuildingDefinition definition, GridPos origin,
            Direction facing) : base(id, definition, origin, facing)
        {
        }

        public int TopLevel => Level + (Definition.Rise > 0 ? 1 : 0);
        public bool IsOnLevel(int level) => level >= Level && level <= TopLevel;

        internal override void Update(SimWorld simulation)
        {
        }
    }
}

/*
 * A generator that keeps a depot reference and an OutputKw that internal code assigns. It only
 * reports what it could supply.
 */
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation.Entities
{
    // A solar array's output follows daylight; other kinds run at their full rating.
    public sealed class RenewableEntity : Entity
    {
        internal RenewableEntity(long id, BuildingDefinition definition, GridPos origin,
            Direction facing, Depot vent) : base(id, definition, origin, facing)
        {
            Vent = vent;
        }

        public Depot Vent { get; }
        public bool IsSolar => Definition.Kind == BuildingKind.SolarArray;

        /// <summary>
        /// Solar output scales by DaylightPermille over 1000 with integer division; for example,
        /// 2000 kW at 250 gives 500.
        /// </summary>
        public int AvailableKw(SimWorld world) => IsSolar
            ? Definition.PowerOutputKw * world.DaylightPermille / 1000
            : Definition.PowerOutputKw;

        public int OutputKw { get; internal set; }

        internal override void Update(SimWorld simulation)
        {
        }
    }
}

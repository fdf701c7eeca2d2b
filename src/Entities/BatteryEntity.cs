using System;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    /// <summary>
    /// A battery bank on the power grid: charges from a surplus and covers a deficit from its charge,
    /// neither way past its rate. Not a <see cref="CrafterEntity"/>: it has no recipe.
    /// </summary>
    public sealed class BatteryEntity : Entity
    {
        /// <summary>Output and intake per tick.</summary>
        public const int RateKw = 20000;

        /// <summary>Full charge, in kW-ticks.</summary>
        public const long CapacityKwTicks = 360000000L;

        internal BatteryEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing)
            : base(id, definition, origin, facing)
        {
        }

        public long Charge { get; private set; }

        /// <summary>Charge in thousandths of a full battery.</summary>
        public int ChargePermille => (int)(Charge * 1000 / CapacityKwTicks);
        /// <summary>Signed power this cycle: positive output, negative intake.</summary>
        public int FlowKw { get; private set; }
        /// <summary>
        /// Output is limited by both the rate and the stored charge; with 5000 kW-ticks left it can
        /// give only 5000.
        /// </summary>
        internal int AvailableKw => (int)Math.Min(RateKw, Charge);
        /// <summary>
        /// Intake is limited by the rate and the room left. The values stay within int because both
        /// are capped at RateKw.
        /// </summary>
        internal int RoomKw => (int)Math.Min(RateKw, CapacityKwTicks - Charge);

        internal void Flow(int kw)
        {
            // Positive kw drains the charge and negative kw fills it; the caller is expected to
            // stay within AvailableKw and RoomKw.
            FlowKw = kw;
            Charge -= kw;
        }

        internal override void Update(SimWorld simulation) { }

        internal override void Save(BinaryWriter writer)
        {
            writer.Write(Charge);
            writer.Write(FlowKw);
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            Charge = reader.ReadInt64();
            FlowKw = reader.ReadInt32();
        }
    }
}

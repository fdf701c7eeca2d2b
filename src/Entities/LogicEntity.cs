/*
 * Holds a logic building's mode, value and threshold, which internal code sets; Update computes
 * nothing here. Watched is the cell one step from Origin along Facing. Save and Load keep the
 * three fields in a fixed order, with the mode stored as one byte.
 */
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities
{
    public sealed class LogicEntity : Entity
    {
        public LogicMode Mode { get; internal set; } = LogicMode.Or;

        internal LogicEntity(long id, BuildingDefinition definition, GridPos origin,
            Direction facing) : base(id, definition, origin, facing)
        {
        }

        public bool IsGate => Definition.Kind == BuildingKind.LogicGate;
        public int Value { get; internal set; }
        public int Threshold { get; internal set; }

        public GridPos Watched => Origin.Step(Facing);

        internal override void Update(SimWorld simulation)
        {
        }

        internal override void Save(BinaryWriter writer)
        {
            writer.Write(Value);
            writer.Write((byte)Mode);
            writer.Write(Threshold);
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            Value = reader.ReadInt32();
            Mode = (LogicMode)reader.ReadByte();
            Threshold = reader.ReadInt32();
        }
    }
}

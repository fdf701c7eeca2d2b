/*
 * Turns accumulated power into items of the depot's resource, one each time the work sum reaches
 * TicksPerItem*1000, and keeps them as a count capped at OutputCapacity. Update both mines and
 * offers one stored item per tick to the output port, while Take drains the count directly. A full
 * count stops both mining and power demand until items leave.
 */
using System;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation.Entities
{
    /// <summary>
    /// Extracts the resource of the Depot it stands on at the Depot's rate, buffers up to
    /// <see cref="OutputCapacity"/> items and pushes them out through its output port. A full buffer stops it
    /// until items are taken away.
    /// </summary>
    public sealed class DrillEntity : Entity
    {
        public const int OutputCapacity = 100;

        /// <summary>
        /// _work is summed from PowerSatisfaction in thousandths of a tick; _stored is the number
        /// of mined items waiting to leave.
        /// </summary>
        private long _work;
        private int _stored;

        internal DrillEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, Depot depot)
            : base(id, definition, origin, facing)
        {
            definition.TryGetPort(PortFlow.Output, out var output);
            OutputPort = output;
            Depot = depot;
        }

        public PortDefinition OutputPort { get; }

        public Depot Depot { get; }

        public ItemType Resource => Depot.Resource;

        public bool IsBlocked => _stored >= OutputCapacity;

        public int Stored => _stored;

        internal override int PowerDemandKw => _stored < OutputCapacity ? Definition.PowerUseKw : 0;

        internal int Take(int max)
        {
            int taken = Math.Min(max, _stored);
            _stored -= taken;
            return taken;
        }

        public MachineStatus GetStatus(SimWorld world, out StatusReason reason)
        {
            // This is checked first, so a full drill reports OutputBlocked even when it is also
            // unpowered.
            if (_stored >= OutputCapacity)
            {
                reason = StatusReason.OutputBlocked;
                return MachineStatus.Idle;
            }

            bool powered = world.MachinesNeedPower && Definition.PowerUseKw > 0;
            if (powered)
            {
                // A satisfaction of 250 or less is reported as NoPower rather than LowPower.
                if (!IsOnPowerGrid || PowerSatisfaction <= 250)
                {
                    reason = StatusReason.NoPower;
                    return MachineStatus.Idle;
                }
            }

            reason = powered && PowerSatisfaction < 1000 ? StatusReason.LowPower : StatusReason.None;
            return MachineStatus.Working;
        }

        internal override void Update(SimWorld simulation)
        {
            if (_stored < OutputCapacity && LogicEnabled)
            {
                _work += PowerSatisfaction;
                // At satisfaction 1000 and TicksPerItem 6, the sum reaches 6000 on the sixth
                // update. Any overshoot is dropped when _work resets to 0.
                if (_work >= Depot.TicksPerItem * 1000L)
                {
                    _work = 0;
                    _stored++;
                    simulation.Stats.Produce(Depot.Resource, 1);
                }
            }

            // At most one item leaves per update, and an item mined in this update can leave in
            // the same one.
            if (_stored > 0 && simulation.TryEmit(Depot.Resource, PortCell(OutputPort), Facing, Level))
            {
                _stored--;
            }
        }

        internal override void Save(BinaryWriter writer)
        {
            writer.Write(Depot.Id);
            writer.Write(_work);
            writer.Write(_stored);
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            int depotId = reader.ReadInt32();
            // A depot mismatch means the save does not match the world it is loaded into, unless
            // an entity is being moved.
            if (depotId != Depot.Id && !world.IsMovingEntity)
            {
                throw new InvalidDataException($"Drill {Id} was on Depot {depotId} but stands on Depot {Depot.Id} in this world.");
            }

            // A stream with save version below 3 holds the work as an int of whole ticks, which is
            // scaled here to work units.
            _work = world.LoadingSaveVersion >= 3 ? reader.ReadInt64() : reader.ReadInt32() * 1000L;
            if (world.LoadingSaveVersion >= 8)
            {
                _stored = reader.ReadInt32();
            }
            else
            {
                _stored = reader.ReadBoolean() ? 1 : 0; // older saves kept at most one held item
            }
        }
    }
}

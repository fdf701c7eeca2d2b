using System;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    /// <summary>A sink building: consumes items fed into its input port and converts them to credits
    /// (recycling) or telemetry (analysis rig).</summary>
    public sealed class AnalysisRigEntity : Entity
    {
        /// <summary>How many items it can hold before pushing back on the belt.</summary>
        public const int BufferCapacity = 100;

        /// <summary>Work units needed to process one item.</summary>
        private const long WorkPerPart = 60000;

        /// <summary>
        /// One count per item type, indexed by the enum value.
        /// </summary>
        private readonly int[] _buffer = new int[ItemTypes.Count];
        private long _work;

        internal AnalysisRigEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing)
            : base(id, definition, origin, facing)
        {
            definition.TryGetPort(PortFlow.Input, out var input);
            InputPort = input;
        }

        public PortDefinition InputPort { get; }

        /// <summary>True for the recycler, false for the analysis rig.</summary>
        public bool IsRecycler => Definition.Kind == BuildingKind.Recycler;

        /// <summary>Credits one resource gives when recycled (raw resources give 1, heavily processed parts 8, the rest 3).</summary>
        public static int CreditsOf(ItemType type) => type switch
        {
            ItemType.None or ItemType.GeothermalVent => 0,
            // Heavily processed parts keep far more value than their raw inputs.
            ItemType.StructuralGirder or ItemType.MicroLogicBoard or ItemType.IridiumBillet
                or ItemType.BatteryCell or ItemType.SuperconductingCore => 8,
            _ when type <= ItemType.SilicaSand
                   || type == ItemType.CrudeHydrocarbons || type == ItemType.Bauxite
                   || type == ItemType.LithiaBrine || type == ItemType.Iridium => 1,
            _ => 3,
        };

        public int Buffered
        {
            // Summed on every read, so the cost grows with the number of item types.
            get { int total = 0; foreach (int count in _buffer) total += count; return total; }
        }

        /// <summary>Telemetry an analysis rig yields from one resource (by value: refined parts are more telemetry than raw metal).</summary>
        public static int TelemetryOf(ItemType type) => type switch
        {
            ItemType.IronRod or ItemType.CopperWire => 1,
            ItemType.RolledSteelPlate => 3,
            ItemType.StructuralGirder => 5,
            ItemType.SyntheticPolymer or ItemType.PressurizedFuel => 4,
            ItemType.MicroLogicBoard => 10,
            _ => 0,
        };

        /// <summary>Full draw while it has an item to process; an empty rig idles without draining the grid.</summary>
        internal override int PowerDemandKw => Buffered > 0 ? Definition.PowerUseKw : 0;

        /// <summary>A recycler works at a fixed rate, not off the power grid.</summary>
        private long WorkThisTick => IsRecycler ? 4000 : PowerSatisfaction;

        /// <summary>
        /// Only an item moving the way the rig faces and reaching the input port's inner cell is
        /// accepted.
        /// </summary>
        internal bool AcceptsAt(GridPos cell, Direction moveDirection)
            => moveDirection == Facing && cell == PortInsideCell(InputPort);

        public int CountOf(ItemType type) => _buffer[(int)type];

        internal int Take(ItemType type, int max)
        {
            int moved = Math.Min(max, _buffer[(int)type]);
            _buffer[(int)type] -= moved;
            return moved;
        }

        /// <summary>Accepts as many of the stack as the buffer allows; the rest backs up onto the belt.</summary>
        internal int Insert(ItemType type, int count)
        {
            int inserted = 0;
            // Stops at the first refusal, so the return is how many of the stack were taken and
            // the caller keeps the rest on the belt.
            while (inserted < count && TryInsert(type))
            {
                inserted++;
            }

            return inserted;
        }

        internal bool TryInsert(ItemType type)
        {
            // Items worth nothing to this kind of sink are refused, as is anything past the shared
            // capacity of 100 across all types.
            if ((IsRecycler ? CreditsOf(type) : TelemetryOf(type)) == 0 || Buffered >= BufferCapacity)
            {
                return false;
            }

            _buffer[(int)type]++;
            return true;
        }

        public MachineStatus GetStatus(SimWorld world, out StatusReason reason)
        {
            // Reports no power when off-grid, or when it holds work but gets no allowance; an
            // empty rig on a grid reads as idle.
            if (world.MachinesNeedPower && Definition.PowerUseKw > 0
                && (!IsOnPowerGrid || (Buffered > 0 && PowerSatisfaction == 0)))
            {
                reason = StatusReason.NoPower;
                return MachineStatus.Error;
            }

            reason = Buffered > 0 ? StatusReason.None : StatusReason.WaitingForInput;
            return Buffered > 0 ? MachineStatus.Working : MachineStatus.Idle;
        }

        internal override void Update(SimWorld simulation)
        {
            // The work counter only advances while something is buffered. At the recycler's fixed
            // 4000 a tick, one item takes 15 ticks.
            if (Buffered == 0 || (_work += WorkThisTick) < WorkPerPart)
            {
                return;
            }

            // Leftover work past the threshold is dropped, not carried into the next item.
            _work = 0;
            // Starts at 1 to skip slot 0, the None type. Lower-numbered types are processed first,
            // one item per cycle.
            for (int index = 1; index < _buffer.Length; index++)
            {
                if (_buffer[index] <= 0)
                {
                    continue;
                }

                _buffer[index]--;
                simulation.Stats.Consume((ItemType)index, 1);
                if (IsRecycler)
                {
                    simulation.AddCredits(CreditsOf((ItemType)index));
                }
                else
                {
                    simulation.AddTelemetry(TelemetryOf((ItemType)index));
                }

                break;
            }
        }

        internal override void Save(BinaryWriter writer)
        {
            writer.Write(_work);
            // The length is written so a load can handle a save made with a different number of
            // item types.
            writer.Write(_buffer.Length);
            foreach (int count in _buffer)
            {
                writer.Write(count);
            }
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            _work = reader.ReadInt64();
            int stored = reader.ReadInt32();
            for (int index = 0; index < stored; index++)
            {
                int count = reader.ReadInt32();
                // Counts for types this build does not have are read and discarded so the stream
                // stays aligned.
                if (index < _buffer.Length)
                {
                    _buffer[index] = count;
                }
            }
        }
    }
}

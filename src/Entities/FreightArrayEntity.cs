/*
 * Tracks a delivery goal split into phases. TryDeliver counts one item at a time against the
 * current phase's stacks, and once every stack is met it advances Phase and resets the counters.
 * Besides Phase, the per-stack counters in _delivered are the only mutable state, and Save and
 * Load carry them along with their length. Whether a cell accepts input is answered by
 * DropshipPadEntity.InputAt.
 */
using System.Collections.Generic;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    // Deliveries are taken phase by phase. Each phase asks for fixed counts of items,
    // accepted one at a time in any order; the next phase starts once all are met.
    public sealed class FreightArrayEntity : Entity
    {
        public static readonly IReadOnlyList<IReadOnlyList<ItemStack>> Phases =
            new[]
            {
                new[] { new ItemStack(ItemType.StructuralGirder, 500),
                    new ItemStack(ItemType.RolledSteelPlate, 300) },
                new[] { new ItemStack(ItemType.MicroLogicBoard, 400),
                    new ItemStack(ItemType.FusedGlass, 500) },
                new[] { new ItemStack(ItemType.SyntheticPolymer, 500),
                    new ItemStack(ItemType.PressurizedFuel, 500) },
                new[] { new ItemStack(ItemType.StructuralGirder, 1000),
                    new ItemStack(ItemType.MicroLogicBoard, 800),
                    new ItemStack(ItemType.PressurizedFuel, 600) }
            };

        /// <summary>
        /// Counters run parallel to the current phase's stacks, index for index, and start sized
        /// for phase 0.
        /// </summary>
        private int[] _delivered = new int[Phases[0].Count];

        internal FreightArrayEntity(long id, BuildingDefinition definition,
            GridPos origin, Direction facing) : base(id, definition, origin, facing)
        {
        }

        public int Phase { get; private set; }
        /// <summary>
        /// True once Phase passes the last entry; with four phases, that is Phase 4.
        /// </summary>
        public bool IsComplete => Phase >= Phases.Count;

        /// <summary>
        /// Out-of-range indices read as zero, which also covers the empty array left after
        /// completion.
        /// </summary>
        public int DeliveredOf(int index) =>
            index < _delivered.Length ? _delivered[index] : 0;

        internal bool AcceptsAt(GridPos cell, Direction moveDirection) =>
            DropshipPadEntity.InputAt(this, cell, moveDirection);

        internal bool TryDeliver(ItemType type)
        {
            if (IsComplete) return false;
            IReadOnlyList<ItemStack> stacks = Phases[Phase];
            for (int i = 0; i < stacks.Count; i++)
            {
                // The item goes to the first stack of its type that still needs items; a type the
                // phase lacks, or one already met, is refused.
                if (stacks[i].Type != type || _delivered[i] >= stacks[i].Count) continue;
                _delivered[i]++;
                if (PhaseDone())
                {
                    Phase++;
                    // Gives zeroed counters for the next phase, or an empty array once complete.
                    // For example, 500 girders and 300 plates finish phase 0 and leave two zeroed
                    // counters for phase 1.
                    _delivered = new int[IsComplete ? 0 : Phases[Phase].Count];
                }
                return true;
            }
            return false;
        }

        private bool PhaseDone()
        {
            IReadOnlyList<ItemStack> stacks = Phases[Phase];
            for (int i = 0; i < stacks.Count; i++)
                if (_delivered[i] < stacks[i].Count) return false;
            return true;
        }

        internal override void Update(SimWorld simulation)
        {
        }

        internal override void Save(BinaryWriter writer)
        {
            writer.Write(Phase);
            writer.Write(_delivered.Length);
            foreach (int delivered in _delivered) writer.Write(delivered);
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            Phase = reader.ReadInt32();
            // The array takes the saved length, not the stack count of the restored phase.
            _delivered = new int[reader.ReadInt32()];
            for (int i = 0; i < _delivered.Length; i++) _delivered[i] = reader.ReadInt32();
        }
    }
}

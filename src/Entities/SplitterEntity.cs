/*
 * Holds at most one item, accepted only when it moves along Facing. Each tick it offers the item
 * to neighbouring cells through SimWorld.TryDeliver, starting at _nextOutput so outputs take
 * turns. A sorter first tries exact-match outputs, or else catch-all outputs, and then overflow
 * outputs; a plain splitter allows every output. Filters are saved only for sorters.
 */
using System;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    // Outputs: 0 the counterclockwise side, 1 straight ahead, 2 the clockwise side.
    // A sorter sends an item to outputs filtered for its type, else to catch-all outputs;
    // overflow outputs take what those could not.
    public sealed class SplitterEntity : Entity
    {
        /// <summary>
        /// Negative filters are these two markers; other values are compared with the held item's
        /// ItemType value.
        /// </summary>
        public const int EverythingElse = -1;
        public const int Overflow = -2;

        private readonly int[] _filters = new int[3];
        private BeltItem _held;
        private bool _isHolding;
        private int _nextOutput;

        internal SplitterEntity(long id, BuildingDefinition definition,
            GridPos origin, Direction facing) : base(id, definition, origin, facing)
        {
        }

        public bool IsSorter => Definition.Kind == BuildingKind.Sorter;
        public int FilterOf(int output) => _filters[output];
        public ItemType? Holding => _isHolding ? _held.Type : (ItemType?)null;

        internal void SetFilter(int output, int filter)
        {
            _filters[output] = filter;
        }

        internal bool TryAccept(BeltItem item, Direction moveDirection)
        {
            if (_isHolding || moveDirection != Facing) return false;
            _held = item;
            _isHolding = true;
            return true;
        }

        private bool Takes(int output, bool exactMatchExists)
        {
            if (!IsSorter) return true;
            int filter = _filters[output];
            // When any output filters for the held type, only those outputs qualify; otherwise
            // only catch-all outputs do.
            return exactMatchExists ? filter == (int)_held.Type : filter == EverythingElse;
        }

        internal override void Update(SimWorld simulation)
        {
            if (!LogicEnabled || !_isHolding || _held.LastMovedTick == simulation.Tick) return;
            bool exact = false;
            // For a plain splitter the loop never runs, so exact stays false.
            for (int output = 0; IsSorter && output < 3; output++)
                exact |= _filters[output] == (int)_held.Type;
            // A plain splitter stops after one pass. A sorter whose first pass delivered nothing
            // tries overflow outputs, so an item with a blocked exact-match output goes to
            // overflow, never to catch-all.
            if (TryOutputs(simulation, output => Takes(output, exact)) || !IsSorter) return;
            TryOutputs(simulation, output => _filters[output] == Overflow);
        }

        private bool TryOutputs(SimWorld simulation, Func<int, bool> allowed)
        {
            for (int step = 0; step < 3; step++)
            {
                int output = (_nextOutput + step) % 3;
                if (!allowed(output)) continue;
                Direction direction = output == 1 ? Facing
                    : output == 0 ? Facing.RotatedCounterClockwise()
                    : Facing.RotatedClockwise();
                if (simulation.TryDeliver(_held.MovedTo(0, simulation.Tick), Origin.Step(direction),
                    direction, Level))
                {
                    _isHolding = false;
                    // The next search starts after the output just used; for example, output 2
                    // sets it back to 0.
                    _nextOutput = (output + 1) % 3;
                    return true;
                }
            }
            return false;
        }

        internal override void Save(BinaryWriter writer)
        {
            writer.Write(_isHolding);
            writer.Write(_held.Id);
            writer.Write((int)_held.Type);
            writer.Write(_nextOutput);
            // Plain splitters write no filters, so Load reads correctly only when the kind matches
            // the one that saved.
            if (!IsSorter) return;
            foreach (int filter in _filters) writer.Write(filter);
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            _isHolding = reader.ReadBoolean();
            _held = new BeltItem(reader.ReadInt64(), (ItemType)reader.ReadInt32(), 0, -1);
            _nextOutput = reader.ReadInt32();
            if (!IsSorter) return;
            for (int i = 0; i < _filters.Length; i++) _filters[i] = reader.ReadInt32();
        }
    }
}

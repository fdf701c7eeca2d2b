using System;
using System.Collections.Generic;
using System.IO;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    /// <summary>
    /// A belt cell. Items sit along it by progress, kept at least <see cref="ItemSpacing"/> apart, and move
    /// forward each tick; a stuck item holds up the one behind it rather than letting it overlap.
    /// </summary>
    public sealed class ConveyorEntity : Entity
    {
        /// <summary>The progress length of one belt cell.</summary>
        public const long Length = 10000L;

        /// <summary>The least gap kept between two items on a belt.</summary>
        public const long ItemSpacing = 2500L;

        /// <summary>Progress an item makes each tick.</summary>
        public const long SpeedPerTick = 312;

        /// <summary>Where an item fed from the side comes in: halfway along the belt.</summary>
        public const long SideEntryProgress = Length / 2;

        /// <summary>
        /// Kept sorted by descending progress, so index 0 is the item nearest the exit.
        /// </summary>
        private readonly List<BeltItem> _items = new List<BeltItem>();

        internal ConveyorEntity(long id, Buildings.BuildingDefinition definition, GridPos origin, Direction facing)
            : base(id, definition, origin, facing)
        {
        }

        public ConveyorShape Shape { get; internal set; }

        public IReadOnlyList<BeltItem> Items => _items;

        /// <summary>The level a move must be made on to get onto this belt: a descending one's top, a climbing one's foot.</summary>
        public int EntryLevel => Definition.Rise < 0 ? Level + 1 : Level;

        /// <summary>The level of this belt's own output cell: up a climbing one's top, down a descending one's foot.</summary>
        public int ExitLevel => Definition.Rise > 0 ? Level + 1 : Level;

        /// <summary>The highest level it reaches: a ramp's top, otherwise its own level.</summary>
        public int TopLevel => Definition.IsRamp ? Level + 1 : Level;

        /// <summary>
        /// Where a move from a given world direction enters the belt, or null when it cannot. Ramps take
        /// items only from behind; a curve takes them from one side only, at the start of the belt.
        /// </summary>
        public long? EntryProgressFrom(Direction moveDirection, int level)
        {
            // A move made on any level other than the entry level cannot reach this belt.
            if (level != EntryLevel)
            {
                return null;
            }

            if (moveDirection == Facing)
            {
                return 0;
            }

            if (moveDirection == Facing.Opposite() || Definition.IsRamp)
            {
                return null;
            }

            // Curves accept from one side only, at progress 0. A straight belt takes side feeds at
            // the midpoint, 5000.
            bool clockwise = moveDirection == Facing.RotatedClockwise();
            return Shape switch
            {
                ConveyorShape.CurveFromLeft => clockwise ? 0 : (long?)null,
                ConveyorShape.CurveFromRight => clockwise ? (long?)null : 0,
                _ => SideEntryProgress,
            };
        }

        /// <summary>Adds an item while there is room for it, keeping the spacing to the items on either side.</summary>
        internal bool TryInsert(BeltItem item)
        {
            if (item.Progress < 0 || item.Progress > Length)
            {
                return false;
            }

            int index = 0;
            // Finds the slot that keeps the list sorted: after every item further along than the
            // new one.
            while (index < _items.Count && _items[index].Progress > item.Progress)
            {
                index++;
            }

            bool roomAhead = index == 0 || _items[index - 1].Progress - item.Progress >= ItemSpacing;
            bool roomBehind = index == _items.Count || item.Progress - _items[index].Progress >= ItemSpacing;
            if (!roomAhead || !roomBehind)
            {
                return false;
            }

            _items.Insert(index, item);
            return true;
        }

        internal override void Update(SimWorld simulation)
        {
            long tick = simulation.Tick;
            for (int index = 0; index < _items.Count; index++)
            {
                BeltItem item = _items[index];
                // An item already moved this tick, for example one handed over from an earlier
                // belt, does not move again.
                if (item.LastMovedTick == tick)
                {
                    continue;
                }

                long progress = item.Progress + SpeedPerTick;
                if (index > 0)
                {
                    // Keeps at least 2500 behind the item ahead. If the item ahead is stuck, this
                    // item stays still because the value can fall below its current progress.
                    progress = Math.Min(progress, _items[index - 1].Progress - ItemSpacing);
                }

                if (index == 0)
                {
                    // The lead item may pass the end only by the room the next cell reports, so it
                    // cannot overlap whatever is waiting there.
                    long? room = simulation.RoomPastEnd(Origin.Step(Facing), Facing, ExitLevel);
                    if (room is long beyond)
                    {
                        progress = Math.Min(progress, Length + beyond);
                    }
                }

                if (index == 0 && progress >= Length)
                {
                    // Carries over the overshoot: at progress 10200 it arrives at 200 on the next
                    // cell.
                    BeltItem delivered = item.MovedTo(progress - Length, tick);
                    if (simulation.TryDeliver(delivered, Origin.Step(Facing), Facing, ExitLevel))
                    {
                        _items.RemoveAt(0);
                        index--;
                        continue;
                    }

                    // No room beyond: stop short of the boundary rather than carry an item into a cell, or a
                    // floor, that could not have taken it.
                    progress = Length;
                }

                // Never moves an item backwards when a clamp lands below its current progress.
                if (progress > item.Progress)
                {
                    _items[index] = item.MovedTo(progress, tick);
                }
            }
        }

        internal override void Save(BinaryWriter writer)
        {
            writer.Write((byte)Shape);
            writer.Write(_items.Count);
            foreach (BeltItem item in _items)
            {
                writer.Write(item.Id);
                writer.Write((int)item.Type);
                writer.Write(item.Progress);
            }
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            Shape = (ConveyorShape)reader.ReadByte();
            int count = reader.ReadInt32();
            _items.Clear();
            for (int index = 0; index < count; index++)
            {
                // A tick of -1 means no item counts as already moved on the first tick after
                // loading.
                _items.Add(new BeltItem(reader.ReadInt64(), (ItemType)reader.ReadInt32(), reader.ReadInt64(), -1));
            }
        }
    }
}

/*
 * Buffers up to one item per input direction. While logic is enabled, each tick it offers one item
 * to the cell ahead through SimWorld.TryDeliver. _nextSlot moves past a slot that delivers, so
 * inputs take turns, and an item stays held until its delivery succeeds.
 */
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    // Three input slots, one output, served in turn. Items leave at progress zero.
    public sealed class MergerEntity : Entity
    {
        private readonly BeltItem[] _slots = new BeltItem[3];
        private readonly bool[] _occupied = new bool[3];
        private int _nextSlot;

        internal MergerEntity(long id, BuildingDefinition definition,
            GridPos origin, Direction facing) : base(id, definition, origin, facing)
        {
        }

        internal bool TryAccept(BeltItem item, Direction moveDirection)
        {
            // The slot comes from the item's travel direction: along Facing, or turned clockwise
            // or counterclockwise from it. Travel against Facing maps to -1 and is refused.
            int slot = moveDirection == Facing ? 0
                : moveDirection == Facing.RotatedClockwise() ? 1
                : moveDirection == Facing.RotatedCounterClockwise() ? 2 : -1;
            if (slot < 0 || _occupied[slot]) return false;
            _slots[slot] = item;
            _occupied[slot] = true;
            return true;
        }

        internal override void Update(SimWorld simulation)
        {
            if (!LogicEnabled) return;
            for (int step = 0; step < 3; step++)
            {
                int slot = (_nextSlot + step) % 3;
                if (!_occupied[slot]) continue;
                // An item that already moved this tick is passed over, so it cannot advance twice
                // in one tick.
                if (_slots[slot].LastMovedTick == simulation.Tick) continue;
                if (simulation.TryDeliver(_slots[slot].MovedTo(0, simulation.Tick), Origin.Step(Facing), Facing, Level))
                {
                    _occupied[slot] = false;
                    _nextSlot = (slot + 1) % 3;
                }
                // Only one item is tried per tick. If it is blocked, the later slots wait and
                // _nextSlot stays where it was.
                return;
            }
        }

        internal override void Save(BinaryWriter writer)
        {
            // Empty slots are written too, so the stream always holds three entries before
            // _nextSlot.
            for (int i = 0; i < 3; i++)
            {
                writer.Write(_occupied[i]);
                writer.Write(_slots[i].Id);
                writer.Write((int)_slots[i].Type);
            }
            writer.Write(_nextSlot);
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            for (int i = 0; i < 3; i++)
            {
                _occupied[i] = reader.ReadBoolean();
                _slots[i] = new BeltItem(reader.ReadInt64(), (ItemType)reader.ReadInt32(), 0, -1);
            }
            _nextSlot = reader.ReadInt32();
        }
    }
}

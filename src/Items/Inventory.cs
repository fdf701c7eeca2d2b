using System;
using System.IO;

namespace FenraTix.Simulation.Items;

/// <summary>Slots each holding a stack of one item type, up to
/// <see cref="StackSize"/> each.</summary>
public sealed class Inventory
{
    /// <summary>What one slot holds of whatever it holds.</summary>
    public const int StackSize = 100;

    private readonly ItemType[] _types;
    private readonly int[] _counts;

    public Inventory(int slots)
    {
        _types = new ItemType[slots];
        _counts = new int[slots];
    }

    public int SlotCount => _counts.Length;
    public int Capacity => SlotCount * StackSize;
    public int Total { get; private set; }

    /// <summary>What this slot holds, or None when nothing's there -- a read,
    /// not a way in: the one way to put something in is <see cref="Add"/>.</summary>
    public ItemType TypeAt(int slot) => _counts[slot] <= 0 ? ItemType.None : _types[slot];
    public int CountAt(int slot) => _counts[slot];

    public int CountOf(ItemType type)
    {
        var total = 0;
        for (var i = 0; i < _counts.Length; i++)
        {
            if (_counts[i] > 0 && _types[i] == type)
                total += _counts[i];
        }

        return total;
    }

    /// <summary>How many more of this could go in, counting what an empty slot or a stack of
    /// the same would hold.</summary>
    public int SpaceFor(ItemType type)
    {
        var space = 0;
        for (var i = 0; i < _counts.Length; i++)
        {
            // An empty slot takes a full stack of any type; stacks of other types add nothing.
            if (_counts[i] == 0)
                space += StackSize;
            else if (_types[i] == type)
                space += StackSize - _counts[i];
        }

        return space;
    }

    /// <summary>Puts items in, topping up stacks of the same type first and then filling
    /// empty slots; returns how many went in.</summary>
    public int Add(ItemType type, int count)
    {
        if (type == ItemType.None || count <= 0)
            return 0;

        var placed = 0;
        // First pass tops up matching stacks, second fills empty slots, so a type is never split
        // over more slots than needed.
        for (var pass = 0; pass < 2 && placed < count; pass++)
        {
            for (var i = 0; i < _counts.Length && placed < count; i++)
            {
                if ((pass == 0 ? _counts[i] > 0 && _types[i] == type : _counts[i] == 0))
                {
                    var take = Math.Min(StackSize - _counts[i], count - placed);
                    // On the first pass this rewrites the same type; on the second it claims the
                    // empty slot.
                    _types[i] = type;
                    _counts[i] += take;
                    placed += take;
                }
            }
        }

        Total += placed;
        return placed;
    }

    /// <summary>Takes up to this much of the type out; returns how much came out.</summary>
    public int Remove(ItemType type, int count)
    {
        var removed = 0;
        for (var i = 0; i < _counts.Length && removed < count; i++)
        {
            if (_counts[i] > 0 && _types[i] == type)
            {
                var take = Math.Min(_counts[i], count - removed);
                // A slot emptied here keeps its old type but counts as empty, since every read
                // checks the count.
                _counts[i] -= take;
                removed += take;
            }
        }

        Total -= removed;
        return removed;
    }

    /// <summary>What the first non-empty slot holds, or None when all are empty.</summary>
    public ItemType FirstType()
    {
        for (var i = 0; i < _counts.Length; i++)
        {
            if (_counts[i] > 0)
                return _types[i];
        }

        return ItemType.None;
    }

    /// <summary>What is in it, slot for slot, so reloading it repacks nothing.</summary>
    internal void Save(BinaryWriter writer)
    {
        writer.Write(_counts.Length);
        for (var i = 0; i < _counts.Length; i++)
        {
            // Empty slots are written with type 0 so stale types are not saved.
            writer.Write(_counts[i] > 0 ? (int)_types[i] : 0);
            writer.Write(_counts[i]);
        }
    }

    /// <summary>Refills it from what <see cref="Save"/> wrote; slots beyond this
    /// inventory's own count are added wherever there is room.</summary>
    internal void Load(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        Total = 0;
        for (var i = 0; i < count; i++)
        {
            var type = (ItemType)reader.ReadInt32();
            var amount = reader.ReadInt32();
            // Slots within this inventory are restored exactly, even above StackSize; extra saved
            // slots are merged through Add, which may drop what does not fit.
            if (i < _counts.Length)
            {
                _types[i] = type;
                _counts[i] = amount;
                Total += amount;
            }
            else
                Add(type, amount);
        }
    }
}

/// <summary>One stack: how many of one <see cref="ItemType"/> a slot holds.</summary>
public readonly struct ItemStack
{
    public ItemStack(ItemType type, int count)
    {
        Type = type;
        Count = count;
    }

    public ItemType Type { get; }
    public int Count { get; }
}

/// <summary>How many values <see cref="ItemType"/> has.</summary>
public static class ItemTypes
{
    public static readonly int Count = Enum.GetValues(typeof(ItemType)).Length;
}

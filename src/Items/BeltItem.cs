namespace FenraTix.Simulation.Items;

/// <summary>An item riding a conveyor: what it is, how far along the current segment it
/// is, and the tick it last moved.</summary>
public readonly struct BeltItem
{
    public BeltItem(long id, ItemType type, long progress, long lastMovedTick)
    {
        Id = id;
        Type = type;
        Progress = progress;
        LastMovedTick = lastMovedTick;
    }

    public long Id { get; }
    public ItemType Type { get; }
    public long Progress { get; }
    public long LastMovedTick { get; }

    /// <summary>
    /// Keeps the item's id and type; only position and tick change.
    /// </summary>
    public BeltItem MovedTo(long progress, long tick)
        => new(Id, Type, progress, tick);
}

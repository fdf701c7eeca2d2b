/*
 * Defines a fixed catalog of shop offers, each built through the private constructor with one kind
 * of payload set: a paint index into DroneColors, an item type with a count, or a telemetry
 * amount. Unused payload fields keep their defaults of -1, None or 0. Find scans the catalog by
 * id.
 */
using System.Collections.Generic;

namespace FenraTix.Simulation;

/// <summary>
/// A shop offer: a drone paint, a bundle of items or a batch of structural telemetry.
/// </summary>
public sealed class ShopItem
{
    public static readonly IReadOnlyList<string> DroneColors = new[]
    {
        "Orange", "Cobalt", "Crimson", "Emerald", "Graphite", "White", "Gold",
    };

    /// <summary>
    /// Ids are not contiguous (1 to 6, 10 to 13, 20), so Find searches rather than indexes. Paint
    /// entries use DroneColors indices 1 to 6, leaving index 0 without a catalog entry.
    /// </summary>
    public static readonly IReadOnlyList<ShopItem> Catalog = new[]
    {
        new ShopItem(1, "Drone paint: Cobalt", 50, droneColor: 1),
        new ShopItem(2, "Drone paint: Crimson", 50, droneColor: 2),
        new ShopItem(3, "Drone paint: Emerald", 50, droneColor: 3),
        new ShopItem(4, "Drone paint: Graphite", 100, droneColor: 4),
        new ShopItem(5, "Drone paint: White", 100, droneColor: 5),
        new ShopItem(6, "Drone paint: Gold", 250, droneColor: 6),
        new ShopItem(10, "100 Cast Iron", 400, item: Items.ItemType.CastIron, count: 100),
        new ShopItem(11, "100 Copper Wire", 400, item: Items.ItemType.CopperWire, count: 100),
        new ShopItem(12, "50 Rolled Steel Plate", 600, item: Items.ItemType.RolledSteelPlate, count: 50),
        new ShopItem(13, "10 Micro-Logic Board", 500, item: Items.ItemType.MicroLogicBoard, count: 10),
        new ShopItem(20, "50 Structural Telemetry", 300, telemetry: 50),
    };

    private ShopItem(
        int id,
        string name,
        int cost,
        int droneColor = -1,
        Items.ItemType item = Items.ItemType.None,
        int count = 0,
        int telemetry = 0)
    {
        Id = id;
        Name = name;
        Cost = cost;
        DroneColor = droneColor;
        Item = item;
        Count = count;
        Telemetry = telemetry;
    }

    public int Id { get; }

    public string Name { get; }

    public int Cost { get; }

    public int DroneColor { get; }

    public Items.ItemType Item { get; }

    public int Count { get; }

    public int Telemetry { get; }

    /// <summary>
    /// Returns the first entry with the id, or null for an id not in the catalog.
    /// </summary>
    public static ShopItem Find(int id)
    {
        foreach (var item in Catalog)
            if (item.Id == id)
                return item;
        return null;
    }
}

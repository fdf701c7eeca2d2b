using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.World;

/// <summary>
/// A resource deposit described by the generator's deposit plan.
/// </summary>
public sealed class Depot
{
    /// <summary>
    /// CellCount is not set here; it keeps 0 until assigned inside the assembly.
    /// </summary>
    internal Depot(int id, ItemType resource, DepotRichness richness, GridPos centre)
    {
        Id = id;
        Resource = resource;
        Richness = richness;
        Centre = centre;
    }

    /// <summary>Identifier of the depot within its deposit table.</summary>
    public int Id { get; }

    public ItemType Resource { get; }

    public DepotRichness Richness { get; }

    /// <summary>Cell the deposit was grown from.</summary>
    public GridPos Centre { get; }

    /// <summary>Cells in the deposit patch.</summary>
    public int CellCount { get; internal set; }

    /// <summary>Items produced per in-game minute, on average.</summary>
    public int ItemsPerMinute =>
        Richness switch
        {
            DepotRichness.Thin => 30,
            DepotRichness.Rich => 60,
            _ => 120
        };

    /// <summary>Game ticks between successive items.</summary>
    public int TicksPerItem => 3600 / ItemsPerMinute;

    /// <summary>Whether the deposit is hidden by rock.</summary>
    public bool IsHidden =>
        Resource == ItemType.Bauxite
        || Resource == ItemType.LithiaBrine
        || Resource == ItemType.Iridium
        || Resource == ItemType.GeothermalVent;
}

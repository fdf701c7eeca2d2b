/*
 * Holds the fixed tech grid as a static table of MatrixNode records, along with the building and
 * recipe ids that are available before any node is bought, and tracks lifetime per-item production
 * and consumption totals. Each node lists the ids of the nodes it requires, so the table forms a
 * dependency graph: Fusion (19) needs 18 and 9, 18 needs 17, and 17 needs 10. Lookups scan the
 * table by id. ProductionStats keeps two arrays indexed by item type and writes them to, and reads
 * them from, a binary stream as count-prefixed pairs.
 */
using System.Collections.Generic;

namespace FenraTix.Simulation;

/// <summary>
/// The blueprint matrix: a grid of tech nodes, each unlocking buildings and
/// recipes once the nodes it requires have been bought.
/// </summary>
public static class BlueprintMatrix
{
    /// <summary>
    /// Building definition ids available before any node is bought, checked by IsStartingBuilding;
    /// none of them appear in any node's Buildings list.
    /// </summary>
    private static readonly HashSet<int> StartingBuildings = new() { 0, 1, 2, 3, 4, 8, 10, 11, 14, 18, 27 };

    /// <summary>
    /// Recipe ids available from the start, checked by IsStartingRecipe; none of them appear in any
    /// node's Recipes list.
    /// </summary>
    private static readonly HashSet<int> StartingRecipes = new() { 1, 2, 10, 11 };

    /// <summary>
    /// The arguments after recipes are column, row and, when given, licenses. For example,
    /// Petrochemistry's trailing 4, 1, 2 place it at column 4, row 1 with a license count of 2,
    /// while entries that stop after the row keep the default of 0. Nodes 1, 2 and 3 have empty
    /// requires lists and so have no prerequisites.
    /// </summary>
    public static readonly IReadOnlyList<MatrixNode> Nodes = new[]
    {
        new MatrixNode(1, "Logistics I", 15, requires: new int[] { }, buildings: new[] { 6, 7, 37, 38 }, recipes: new int[] { }, 0, 0),
        new MatrixNode(2, "Wiring", 15, requires: new int[] { }, buildings: new[] { 9, }, recipes: new int[] { }, 0, 1),
        new MatrixNode(3, "Metallurgy I", 25, requires: new int[] { }, buildings: new int[] { }, recipes: new[] { 4, }, 0, 2),
        new MatrixNode(4, "Elevation", 40, requires: new[] { 1 }, buildings: new[] { 12, 13, 17 }, recipes: new int[] { }, 1, 0),
        new MatrixNode(5, "Fluids", 35, requires: new[] { 1 }, buildings: new[] { 15, 16 }, recipes: new int[] { }, 1, 1),
        new MatrixNode(6, "Glassworks", 30, requires: new[] { 2 }, buildings: new int[] { }, recipes: new[] { 3, }, 1, 2),
        new MatrixNode(7, "Assembly", 60, requires: new[] { 2, 3 }, buildings: new[] { 5, }, recipes: new[] { 20 }, 1, 3),
        new MatrixNode(8, "Steel Forming", 90, requires: new[] { 7 }, buildings: new int[] { }, recipes: new[] { 12, 21 }, 2, 3),
        new MatrixNode(9, "Electronics", 150, requires: new[] { 6, 8 }, buildings: new int[] { }, recipes: new[] { 22, }, 3, 2),
        new MatrixNode(10, "Petrochemistry", 200, requires: new[] { 5, 9 }, buildings: new[] { 19, 20 }, recipes: new[] { 30, 31 }, 4, 1, 2),
        new MatrixNode(11, "Railways", 250, requires: new[] { 8 }, buildings: new[] { 21, 22, 23, 24, 25, }, recipes: new int[] { }, 3, 3, 3),
        new MatrixNode(12, "Hydro Power", 150, requires: new[] { 6 }, buildings: new int[] { 26 }, recipes: new int[] { }, 2, 2),
        new MatrixNode(13, "Orbital Program", 400, requires: new[] { 10, 11 }, buildings: new[] { 28 }, recipes: new int[] { }, 5, 2, 6),
        new MatrixNode(14, "Automation", 60, requires: new[] { 2 }, buildings: new[] { 34, 35, 36 }, recipes: new int[] { }, 1, 4),
        new MatrixNode(15, "Light Metals", 120, requires: new[] { 3 }, buildings: new int[] { }, recipes: new[] { 5, 6 }, 1, 5),
        new MatrixNode(16, "Solar and Storage", 220, requires: new[] { 6, 15 }, buildings: new[] { 30, 31 }, recipes: new[] { 23 }, 2, 5, 1),
        new MatrixNode(17, "High-Pressure Steam", 250, requires: new[] { 10 }, buildings: new[] { 29 }, recipes: new int[] { }, 5, 1, 2),
        new MatrixNode(18, "Geothermal", 300, requires: new[] { 17 }, buildings: new[] { 32 }, recipes: new int[] { }, 6, 1, 3),
        new MatrixNode(19, "Fusion", 800, requires: new[] { 18, 9 }, buildings: new[] { 33 }, recipes: new[] { 7, 24 }, 7, 1, 8),
    };

    public static bool IsStartingBuilding(int definitionId) => StartingBuildings.Contains(definitionId);

    public static bool IsStartingRecipe(int recipeId) => StartingRecipes.Contains(recipeId);

    /// <summary>
    /// Linear scan that returns the first node with the id, or null when no node has it, so callers
    /// must handle null for unknown ids.
    /// </summary>
    public static MatrixNode Find(int id)
    {
        foreach (var node in Nodes)
            if (node.Id == id)
                return node;
        return null;
    }
}

/// <summary>One unlock bought at the matrix, with the buildings and recipes it reveals.</summary>
public sealed class MatrixNode
{
    public MatrixNode(int id, string name, int cost, int[] requires, int[] buildings, int[] recipes, int column, int row, int licenses = 0)
    {
        Id = id;
        Name = name;
        Cost = cost;
        Requires = requires;
        Buildings = buildings;
        Recipes = recipes;
        Column = column;
        Row = row;
        Licenses = licenses;
    }

    public int Licenses { get; }
    public int Id { get; }

    public string Name { get; }

    public int Cost { get; }

    /// <summary>Nodes that must be bought first.</summary>
    public IReadOnlyList<int> Requires { get; }

    /// <summary>Building ids unlocked by this node.</summary>
    public IReadOnlyList<int> Buildings { get; }

    /// <summary>Recipe ids unlocked by this node.</summary>
    public IReadOnlyList<int> Recipes { get; }

    /// <summary>Column in the grid.</summary>
    public int Column { get; }

    /// <summary>Row in the grid.</summary>
    public int Row { get; }
}

/// <summary>Per-item lifetime production and consumption totals.</summary>
public sealed class ProductionStats
{
    /// <summary>
    /// Indexes by the enum's integer value, so each ItemType must map into 0 to ItemTypes.Count -
    /// 1; any other value throws IndexOutOfRangeException, and the same holds for the other three
    /// accessors.
    /// </summary>
    public long Produced(Items.ItemType type) => _produced[(int)type];

    public long Consumed(Items.ItemType type) => _consumed[(int)type];

    /// <summary>
    /// Adds an int count into a long total, so a total can grow past int's range without wrapping
    /// at int's limit.
    /// </summary>
    internal void Produce(Items.ItemType type, int count) => _produced[(int)type] += count;

    internal void Consume(Items.ItemType type, int count) => _consumed[(int)type] += count;

    internal void Save(System.IO.BinaryWriter writer)
    {
        // Writes the array length first and then one produced/consumed pair per index,
        // interleaved, which is the layout Load reads back.
        writer.Write(_produced.Length);
        for (int i = 0; i < _produced.Length; i++)
        {
            writer.Write(_produced[i]);
            writer.Write(_consumed[i]);
        }
    }

    internal void Load(System.IO.BinaryReader reader)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            long produced = reader.ReadInt64();
            long consumed = reader.ReadInt64();
            // Every stored pair is read so the stream stays aligned, but pairs beyond the current
            // array length are dropped; if the stream holds fewer pairs, the remaining totals keep
            // their existing values.
            if (i < _produced.Length)
            {
                _produced[i] = produced;
                _consumed[i] = consumed;
            }
        }
    }

    /// <summary>
    /// One slot per item type, sized once from ItemTypes.Count when the instance is created.
    /// </summary>
    private readonly long[] _produced = new long[Items.ItemTypes.Count];
    private readonly long[] _consumed = new long[Items.ItemTypes.Count];
}

namespace FenraTix.Simulation.Grid;

/// <summary>Works out the cells a building covers, rotated to face a direction.</summary>
public static class Footprint
{
    /// <summary>The grid cell a local point of a building lands on, rotated to face a
    /// direction -- local (0,0) being the south-west corner as it faces North.</summary>
    public static GridPos LocalToWorld(GridPos origin, int size, Direction facing, int column, int row)
    {
        // For a square footprint; example: size 3, facing East, local column 0 row 0 lands at
        // origin X, origin Z + 2.
        var far = size - 1;
        return facing switch
        {
            Direction.North => new GridPos(origin.X + column, origin.Z + row),
            Direction.East => new GridPos(origin.X + row, origin.Z + far - column),
            Direction.South => new GridPos(origin.X + far - column, origin.Z + far - row),
            _ => new GridPos(origin.X + far - row, origin.Z + column),
        };
    }

    /// <summary>True when a cell is within a building's square footprint.</summary>
    public static bool Contains(GridPos origin, int size, GridPos cell)
        => cell.X >= origin.X && cell.X < origin.X + size
            && cell.Z >= origin.Z && cell.Z < origin.Z + size;
}

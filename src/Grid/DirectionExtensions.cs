namespace FenraTix.Simulation.Grid;

/// <summary>Turning and stepping helpers for <see cref="Direction"/>.</summary>
public static class DirectionExtensions
{
    /// <summary>
    /// Relies on the four directions being numbered 0 to 3 in clockwise order.
    /// </summary>
    public static Direction RotatedClockwise(this Direction direction)
        => (Direction)(((int)direction + 1) % 4);

    /// <summary>
    /// Adding 3 rather than subtracting 1 keeps the value non-negative before the modulo.
    /// </summary>
    public static Direction RotatedCounterClockwise(this Direction direction)
        => (Direction)(((int)direction + 3) % 4);

    public static Direction Opposite(this Direction direction)
        => (Direction)(((int)direction + 2) % 4);

    /// <summary>The offset of the neighbouring cell one step away in this direction.</summary>
    public static GridPos ToOffset(this Direction direction) => direction switch
    {
        Direction.North => new GridPos(0, 1),
        Direction.East => new GridPos(1, 0),
        Direction.South => new GridPos(0, -1),
        _ => new GridPos(-1, 0),
    };

    /// <summary>Which of the four neighbours this step leaves the cell towards -- the
    /// inverse of <see cref="ToOffset"/>.</summary>
    public static Direction FromStep(GridPos step)
        => step.X > 0 ? Direction.East
        : step.X < 0 ? Direction.West
        : step.Z < 0 ? Direction.South
        : Direction.North;
}

/*
 * Provides a value-type cell coordinate on the X/Z plane, with component-wise arithmetic and
 * equality, that can be stepped by direction offsets.
 */
namespace FenraTix.Simulation.Grid
{
    public readonly struct GridPos : System.IEquatable<GridPos>
    {
        public GridPos(int x, int z)
        {
            X = x;
            Z = z;
        }

        public int X { get; }

        public int Z { get; }

        /// <summary>
        /// Adds the offset that Direction.ToOffset gives; the result is not bounds-checked.
        /// </summary>
        public GridPos Step(Direction direction)
        {
            return this + direction.ToOffset();
        }

        public static GridPos operator +(GridPos a, GridPos b) => new GridPos(a.X + b.X, a.Z + b.Z);

        public static GridPos operator -(GridPos a, GridPos b) => new GridPos(a.X - b.X, a.Z - b.Z);

        public static bool operator ==(GridPos a, GridPos b) => a.X == b.X && a.Z == b.Z;

        public static bool operator !=(GridPos a, GridPos b) => !(a == b);

        public bool Equals(GridPos other) => this == other;

        public override bool Equals(object obj) => obj is GridPos other && this == other;

        /// <summary>
        /// Multiplies each axis by a large constant and XORs the products; unchecked lets them wrap
        /// instead of throwing. For example, (1, 0) hashes to 73856093.
        /// </summary>
        public override int GetHashCode() => unchecked(X * 73856093 ^ Z * 19349663);

        public override string ToString() => $"({X}, {Z})";
    }
}

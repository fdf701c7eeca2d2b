namespace FenraTix.Simulation.Buildings
{
    /// <summary>An item attachment point on a building face (3.4).</summary>
    public readonly struct PortDefinition
    {
        public PortDefinition(PortFlow flow, PortSide side, int column)
        {
            Flow = flow;
            Side = side;
            Column = column;
        }

        public PortFlow Flow { get; }
        public PortSide Side { get; }

        /// <summary>
        /// Which cube of the face this port belongs to (0 = left as the face is read,
        /// Size-1 = right). A 1-cube machine has one port per side at column 0; a 2-cube
        /// machine can have two per side, each handling its own transport lane.
        /// </summary>
        public int Column { get; }
    }
}

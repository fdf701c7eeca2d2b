namespace FenraTix.Simulation.Commands
{
    /// <summary>Which part of a Container a stack item moves between.</summary>
    public enum ContainerSection : byte
    {
        /// <summary>The general inventory.</summary>
        Main = 0,
        /// <summary>The input side of an I/O container.</summary>
        Input = 1,
        /// <summary>The output side of an I/O container.</summary>
        Output = 2,
    }
}

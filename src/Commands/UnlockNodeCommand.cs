namespace FenraTix.Simulation.Commands
{
    /// <summary>
    /// Unlock a tech node. Player 0 is the simulation itself: it grants the node
    /// free, without charging for it.
    /// </summary>
    public sealed class UnlockNodeCommand : SimCommand
    {
        public UnlockNodeCommand(int playerId, int nodeId) : base(playerId)
        {
            NodeId = nodeId;
        }

        public int NodeId { get; }

        internal override void Execute(SimWorld simulation)
        {
            // The system player gets the node free. Every other id goes through the paid unlock,
            // and the issuing player id is not passed on.
            if (PlayerId == 0)
                simulation.UnlockNodeFree(NodeId);
            else
                simulation.UnlockNode(NodeId);
        }
    }
}

/*
 * A positive ItemId buys that item for the issuing player, while zero or below instead repaints
 * that player's drone with Color. Commands from player id 0 or below do nothing.
 */
namespace FenraTix.Simulation.Commands
{
    public sealed class ShopCommand : SimCommand
    {
        public ShopCommand(int playerId, int itemId, int color = 0) : base(playerId)
        {
            ItemId = itemId; Color = color;
        }
        public int ItemId { get; }
        public int Color { get; }
        internal override void Execute(SimWorld simulation)
        {
            if (PlayerId <= 0) return;
            if (ItemId > 0) simulation.Buy(PlayerId, ItemId);
            else simulation.PaintDrone(PlayerId, Color);
        }
    }
}

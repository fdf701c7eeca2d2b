/*
 * Removes a number of items of one type from the issuing player's carried inventory.
 */
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands
{
    /// <summary>Throws away some of a player's carried items.</summary>
    public sealed class DiscardItemsCommand : SimCommand
    {
        public DiscardItemsCommand(int playerId, ItemType type, int count) : base(playerId)
        {
            Type = type;
            Count = count;
        }

        public ItemType Type { get; }

        public int Count { get; }

        internal override void Execute(SimWorld simulation)
        {
            // A count of zero or below does nothing, and if PlayerInventory yields null the
            // null-conditional call skips the removal.
            if (Count > 0) simulation.PlayerInventory(PlayerId)?.Remove(Type, Count);
        }
    }
}

/*
 * Adds items of one type to a target player's carried inventory, but only when every check in
 * Execute passes.
 */
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands
{
    /// <summary>
    /// Puts items straight into a player's carried inventory. Only player 0 may issue it.
    /// </summary>
    public sealed class GiveItemsCommand : SimCommand
    {
        public GiveItemsCommand(int playerId, int targetPlayerId, ItemType type, int count) : base(playerId)
        {
            TargetPlayerId = targetPlayerId;
            Type = type;
            Count = count;
        }

        public int TargetPlayerId { get; }

        public ItemType Type { get; }

        public int Count { get; }

        internal override void Execute(SimWorld simulation)
        {
            // The command silently does nothing if it was issued by anyone but the system player,
            // targets ID 0 or below, has a count of 0 or below, or names None or a type number at
            // or past ItemTypes.Count.
            if (PlayerId == SystemPlayerId && TargetPlayerId > 0 && Count > 0 && Type != ItemType.None && (int)Type < ItemTypes.Count)
                simulation.GiveItems(TargetPlayerId, Type, Count);
        }
    }
}

/*
 * Moves a count of one item type between the issuing player's carried items and one section of a
 * building's storage, with a flag setting the direction.
 */
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands
{
    /// <summary>Moves items between a player's hands and a building's storage.</summary>
    public sealed class MoveItemsCommand : SimCommand
    {
        public MoveItemsCommand(int playerId, GridPos building, bool toPlayer, ItemType type, int count, ContainerSection section)
            : base(playerId)
        {
            Building = building;
            ToPlayer = toPlayer;
            Type = type;
            Count = count;
            Section = section;
        }

        public GridPos Building { get; }

        public bool ToPlayer { get; }

        public ItemType Type { get; }

        public int Count { get; }

        public ContainerSection Section { get; }

        /// <summary>
        /// The building is passed by cell, so finding it and checking the count are left to the
        /// simulation's MoveItems.
        /// </summary>
        internal override void Execute(SimWorld simulation) =>
            simulation.MoveItems(PlayerId, Building, ToPlayer, Type, Count, Section);
    }
}

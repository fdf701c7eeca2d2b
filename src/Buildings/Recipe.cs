/*
 * Holds one machine recipe: an id, a tick count, one output stack and any number of input stacks.
 * Uses scans those inputs for an item type, so a recipe built with no inputs never matches any
 * type.
 */
using System.Collections.Generic;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Buildings
{
    public sealed class Recipe
    {
        public Recipe(int id, int ticks, ItemStack output, params ItemStack[] inputs)
        {
            Id = id;
            Ticks = ticks;
            Output = output;
            Inputs = inputs;
        }

        public int Id { get; }
        public int Ticks { get; }
        public ItemStack Output { get; }
        public IReadOnlyList<ItemStack> Inputs { get; }

        public bool Uses(ItemType type)
        {
            foreach (ItemStack input in Inputs)
            {
                if (input.Type == type) return true;
            }
            return false;
        }
    }
}

/*
 * Picks the recipe that the machine at a cell runs, by recipe id such as 10 for the Shaper's iron
 * rod. SimWorld.TrySetRecipe decides whether the change succeeds, and nothing is reported back.
 */
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands
{
    public sealed class SetRecipeCommand : SimCommand
    {
        public SetRecipeCommand(int playerId, GridPos cell, int recipeId) : base(playerId)
        {
            Cell = cell;
            RecipeId = recipeId;
        }

        public GridPos Cell { get; }
        public int RecipeId { get; }

        internal override void Execute(SimWorld simulation)
        {
            simulation.TrySetRecipe(Cell, RecipeId);
        }
    }
}

using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class MatrixTests
{
    [Fact]
    public void LockedRecipeIsRefusedUntilItsNodeIsUnlocked()
    {
        var world = NewWorld(matrix: true);
        world.Run(new SetUnlimitedMaterialsCommand(0, 1, true));
        world.Run(Place(Kiln, 0, 0));
        var kiln = world.At<CrafterEntity>(0, 0);

        world.Run(new SetRecipeCommand(1, new GridPos(0, 0), 5));
        Assert.Equal(1, kiln.Recipe.Id);
        world.Run(new SetRecipeCommand(1, new GridPos(0, 0), 2));
        Assert.Equal(2, kiln.Recipe.Id);

        world.Run(new UnlockNodeCommand(0, 15));
        world.Run(new SetRecipeCommand(1, new GridPos(0, 0), 5));
        Assert.Equal(5, kiln.Recipe.Id);
    }
}

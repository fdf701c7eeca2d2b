using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class LogicTests
{
    [Fact]
    public void StorageSensorReadsTheTrainOnItsCell()
    {
        var world = NewWorld();
        world.Run(Place(Rail, 0, 0), Place(Rail, 1, 0), Place(Loading, 0, 1), Give(ItemType.Ferrite, 100),
            Place(StorageSensor, 0, -1), Place(Gate, 2, -1));
        world.Run(Place(Locomotive, 0, 0), Put(0, 1, ItemType.Ferrite, 100),
            new ToggleSignalCableCommand(1, new GridPos(0, -1), new GridPos(2, -1)));
        var train = world.Entities.OfType<TrainEntity>().Single();
        world.Run(new SetTrainScheduleCommand(1, train.Id, new[] { world.At<CrateEntity>(0, 1).Id }));
        world.Steps(40);

        Assert.Equal(100, train.Cargo.CountOf(ItemType.Ferrite));
        Assert.Equal(100, world.At<LogicEntity>(0, -1).Value);
    }
}

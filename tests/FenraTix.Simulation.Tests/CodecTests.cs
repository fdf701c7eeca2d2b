/*
 * Checks CommandCodec, which writes commands to a BinaryWriter and reads them back from a
 * BinaryReader. Every holds 21 sample commands. Encode writes a sequence into one buffer, Decode
 * reads a given count back with an optional player id override, and AssertSame compares every
 * public property by reflection. The tests cover the full round trip, decoded commands driving a
 * world, fields cut to their wire width, the older place and remove tags, and an unknown tag.
 */
using System.Collections;
using System.IO;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class CodecTests
{
    /// <summary>
    /// The values are mostly non-zero and include negative coordinates, so a field that is dropped
    /// or swapped on the wire shows up as a mismatch.
    /// </summary>
    private static readonly SimCommand[] Every =
    {
        new PlaceBuildingCommand(3, Kiln, new GridPos(-5, 7), Direction.West, 2),
        new RemoveBuildingCommand(3, new GridPos(4, -9), 1),
        new SetRecipeCommand(3, new GridPos(1, 2), 5),
        new SetPlayerNameCommand(0, 3, "Ada"),
        new ToggleCableCommand(3, new GridPos(1, 2), new GridPos(3, 4)),
        new MoveItemsCommand(3, new GridPos(6, 7), true, ItemType.CopperWire, 42, ContainerSection.Output),
        new ConnectCableCommand(3, new GridPos(1, 2), 1, new GridPos(5, 6), 3),
        new DisconnectCableCommand(3, new GridPos(8, 9), 1),
        new MoveBuildingCommand(3, new GridPos(1, 1), 1, new GridPos(-4, 2), Direction.South),
        new DiscardItemsCommand(3, ItemType.Bauxite, 17),
        new UnlockNodeCommand(3, 12),
        new HandMineCommand(3, new GridPos(7, -7)),
        new GiveItemsCommand(0, 3, ItemType.IronRod, 250),
        new ToggleSignalCableCommand(3, new GridPos(2, 2), new GridPos(9, 9)),
        new SetLogicGateCommand(3, new GridPos(4, 4), LogicMode.Less, -12),
        new SetSorterFilterCommand(3, new GridPos(5, 5), 2, SplitterEntity.Overflow),
        new SetUnlimitedMaterialsCommand(0, 3, true),
        new ShopCommand(3, 0, 4),
        new ScanCommand(3, new GridPos(-100, 250)),
        new ChooseContractCommand(3, 2),
        new SetTrainScheduleCommand(3, 77, new long[] { 5, 9, 11 }),
    };

    private static byte[] Encode(params SimCommand[] commands)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Commands are written back to back with no count or separator, which is why Decode has to
        // be told how many to read.
        foreach (var command in commands) CommandCodec.Write(writer, command);
        return stream.ToArray();
    }

    private static List<SimCommand> Decode(byte[] bytes, int count, int? playerIdOverride = null)
    {
        using var reader = new BinaryReader(new MemoryStream(bytes));
        // Each Read consumes one command's bytes, and the same override is passed to every read.
        return Enumerable.Range(0, count).Select(_ => CommandCodec.Read(reader, playerIdOverride)).ToList();
    }

    private static void AssertSame(SimCommand expected, SimCommand actual, int? player = null)
    {
        Assert.IsType(expected.GetType(), actual);
        foreach (var property in expected.GetType().GetProperties())
        {
            // When an override is given, the expected PlayerId is the override and not the encoded
            // value; every other property must equal the original.
            var want = property.Name == nameof(SimCommand.PlayerId) && player != null ? player : property.GetValue(expected);
            var got = property.GetValue(actual);
            // Sequences other than strings are compared item by item, and everything else, strings
            // included, by plain equality.
            if (want is IEnumerable list and not string) Assert.Equal(list.Cast<object>(), ((IEnumerable)got).Cast<object>());
            else Assert.Equal(want, got);
        }
    }

    [Fact]
    public void EveryCommandSurvivesTheRoundTrip()
    {
        // The count is fixed, so adding or dropping a sample makes this assert fail until it is
        // updated.
        Assert.Equal(21, Every.Length);
        var decoded = Decode(Encode(Every), Every.Length);
        for (var i = 0; i < Every.Length; i++) AssertSame(Every[i], decoded[i]);
        // The same bytes read with override 8 must give player 8 on every command and leave the
        // other fields as encoded.
        var overridden = Decode(Encode(Every), Every.Length, playerIdOverride: 8);
        for (var i = 0; i < Every.Length; i++) AssertSame(Every[i], overridden[i], player: 8);
    }

    [Fact]
    public void DecodedCommandsDriveAWorldAsTheirSender()
    {
        var world = NewWorld();
        var bytes = Encode(Place(Crate, 0, 0, player: 1), Give(ItemType.Ferrite, 5));
        // The first decode reads only the place command, with player 4 substituted. The second
        // reads both and skips the place, so the give keeps its encoded system sender and target
        // player 1.
        foreach (var command in Decode(bytes, 1, playerIdOverride: 4).Concat(Decode(bytes, 2).Skip(1)))
            world.Schedule(world.Tick, command);
        world.Step();
        // The crate belongs to player 4, the id the override supplied, and not to player 1 who was
        // encoded.
        Assert.Equal(4, world.At<CrateEntity>(0, 0).OwnerId);
        Assert.Equal(5, world.PlayerInventory(1).CountOf(ItemType.Ferrite));
    }

    [Fact]
    public void NarrowFieldsLegacyTagsAndUnknownTags()
    {
        var stations = Enumerable.Range(1, 20).Select(i => (long)i).ToArray();
        var decoded = Decode(Encode(new ChooseContractCommand(1, 300), new PlaceBuildingCommand(1, 0, default, Direction.North, 257),
            new SetTrainScheduleCommand(1, 5, stations)), 3);
        // One byte each for the offer and the level; at most 16 stations.
        Assert.Equal(300 & 0xFF, ((ChooseContractCommand)decoded[0]).Offer);
        // Level 257 keeps only its low byte and reads back as 1.
        Assert.Equal(1, ((PlaceBuildingCommand)decoded[1]).Level);
        // Of 20 station ids, only the first 16 come back.
        Assert.Equal(stations.Take(16), ((SetTrainScheduleCommand)decoded[2]).StationIds);

        // The older place and remove tags carry no level and read as ground level.
        var legacy = new MemoryStream();
        // leaveOpen keeps the stream usable after the using block flushes and disposes the writer.
        using (var writer = new BinaryWriter(legacy, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // The old place record is tag 1, player 2, definition Crate, x 3, z 4 and a facing
            // byte that the assert below expects to read as South, with no level after it.
            writer.Write((byte)1); writer.Write(2); writer.Write(Crate); writer.Write(3); writer.Write(4); writer.Write((byte)6);
            // The old remove record is tag 2, player 2 and cell (3, 4), again with no level.
            writer.Write((byte)2); writer.Write(2); writer.Write(3); writer.Write(4);
        }
        var old = Decode(legacy.ToArray(), 2);
        AssertSame(new PlaceBuildingCommand(2, Crate, new GridPos(3, 4), Direction.South), old[0]);
        AssertSame(new RemoveBuildingCommand(2, new GridPos(3, 4)), old[1]);

        // An unknown tag of 99 is expected to throw InvalidDataException rather than be skipped.
        Assert.Throws<InvalidDataException>(() => Decode(new byte[] { 99, 0, 0, 0, 0 }, 1));
    }
}

/*
 * Turns simulation commands into tagged binary records and back. Write picks a layout from the
 * command's runtime type and emits a one-byte tag, the issuing player's ID as an Int32, then the
 * command's own fields. Read takes the same tag and ID, then switches on the tag to rebuild the
 * matching command. Records carry no lengths or field names, so both switches must agree field for
 * field and in the same order; a reader that takes one byte too few or too many misreads every
 * record after it. Cells go through a shared pair of helpers as two Int32s.
 */
using System;
using System.IO;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands
{
    /// <summary>Binary (de)serialisation of commands.</summary>
    public static class CommandCodec
    {
        /// <summary>
        /// Each tag is the first byte of a record and picks its layout in Read. A value must stay
        /// unique and must not change once records have been written with it, or stored or sent
        /// data decodes as the wrong command.
        /// </summary>
        private const byte PlaceTag = 1;
        private const byte RemoveTag = 2;
        private const byte SetRecipeTag = 3;
        private const byte SetPlayerNameTag = 4;
        private const byte PlaceOnLevelTag = 5; // as PlaceTag, with the level explicit
        private const byte RemoveOnLevelTag = 6;
        private const byte ToggleCableTag = 7;
        private const byte MoveItemsTag = 8;
        private const byte ConnectCableTag = 9;
        private const byte DisconnectCableTag = 10;
        private const byte MoveBuildingTag = 11;
        private const byte DiscardItemsTag = 12;
        private const byte UnlockNodeTag = 13;
        private const byte HandMineTag = 14;
        private const byte GiveItemsTag = 15;
        private const byte SetTrainScheduleTag = 16;
        private const byte ChooseContractTag = 17;
        private const byte SignalCableTag = 18;
        private const byte LogicGateTag = 19;
        private const byte ScanTag = 20;
        private const byte SorterFilterTag = 21;
        private const byte UnlimitedTag = 22;
        private const byte ShopTag = 23;

        /// <summary>
        /// Appends one record for the command at the writer's current position; the caller owns the
        /// writer and its stream.
        /// </summary>
        public static void Write(BinaryWriter writer, SimCommand command)
        {
            switch (command)
            {
                // Placement is always written with the level-explicit tag: tag, player,
                // definition, X, Z, facing, level, which is 1+4+4+8+1+1 = 19 bytes. Facing and
                // level are narrowed to single bytes.
                case PlaceBuildingCommand place:
                    writer.Write(PlaceOnLevelTag);
                    writer.Write(place.PlayerId);
                    writer.Write(place.DefinitionId);
                    WriteCell(writer, place.Origin);
                    writer.Write((byte)place.Facing);
                    writer.Write((byte)place.Level);
                    break;
                // Removal likewise always uses the level-explicit tag, with a level byte after the
                // cell.
                case RemoveBuildingCommand remove:
                    writer.Write(RemoveOnLevelTag);
                    writer.Write(remove.PlayerId);
                    WriteCell(writer, remove.Cell);
                    writer.Write((byte)remove.Level);
                    break;
                case SetRecipeCommand recipe:
                    writer.Write(SetRecipeTag);
                    writer.Write(recipe.PlayerId);
                    WriteCell(writer, recipe.Cell);
                    writer.Write(recipe.RecipeId);
                    break;
                // The name is written length-prefixed so ReadString can tell where it ends; the
                // reader must use the same text encoding as the writer.
                case SetPlayerNameCommand renamed:
                    writer.Write(SetPlayerNameTag);
                    writer.Write(renamed.PlayerId);
                    writer.Write(renamed.TargetPlayerId);
                    writer.Write(renamed.Name);
                    break;
                case ToggleCableCommand cable:
                    writer.Write(ToggleCableTag);
                    writer.Write(cable.PlayerId);
                    WriteCell(writer, cable.From);
                    WriteCell(writer, cable.To);
                    break;
                // Worked size: tag 1, player 4, cell 8, flag 1, item type 4, count 4, section 1,
                // which gives 23 bytes. The item type is widened to an Int32 while the section is
                // narrowed to a byte.
                case MoveItemsCommand move:
                    writer.Write(MoveItemsTag);
                    writer.Write(move.PlayerId);
                    WriteCell(writer, move.Building);
                    writer.Write(move.ToPlayer);
                    writer.Write((int)move.Type);
                    writer.Write(move.Count);
                    writer.Write((byte)move.Section);
                    break;
                // The socket indices are bytes interleaved with the cells: from-cell, from-socket,
                // to-cell, to-socket. Read must take them in exactly this order.
                case ConnectCableCommand connected:
                    writer.Write(ConnectCableTag);
                    writer.Write(connected.PlayerId);
                    WriteCell(writer, connected.From);
                    writer.Write((byte)connected.FromPoint);
                    WriteCell(writer, connected.To);
                    writer.Write((byte)connected.ToPoint);
                    break;
                case DisconnectCableCommand severed:
                    writer.Write(DisconnectCableTag);
                    writer.Write(severed.PlayerId);
                    WriteCell(writer, severed.Building);
                    writer.Write((byte)severed.Point);
                    break;
                // Here the level sits between the current cell and the new origin, not at the end
                // as in placement records.
                case MoveBuildingCommand moved:
                    writer.Write(MoveBuildingTag);
                    writer.Write(moved.PlayerId);
                    WriteCell(writer, moved.Cell);
                    writer.Write((byte)moved.Level);
                    WriteCell(writer, moved.NewOrigin);
                    writer.Write((byte)moved.Facing);
                    break;
                case DiscardItemsCommand discard:
                    writer.Write(DiscardItemsTag);
                    writer.Write(discard.PlayerId);
                    writer.Write((int)discard.Type);
                    writer.Write(discard.Count);
                    break;
                case UnlockNodeCommand unlock:
                    writer.Write(UnlockNodeTag);
                    writer.Write(unlock.PlayerId);
                    writer.Write(unlock.NodeId);
                    break;
                case HandMineCommand mine:
                    writer.Write(HandMineTag);
                    writer.Write(mine.PlayerId);
                    WriteCell(writer, mine.Cell);
                    break;
                // The target player comes before the item type and count, and Read expects that
                // order.
                case GiveItemsCommand give:
                    writer.Write(GiveItemsTag);
                    writer.Write(give.PlayerId);
                    writer.Write(give.TargetPlayerId);
                    writer.Write((int)give.Type);
                    writer.Write(give.Count);
                    break;
                case ToggleSignalCableCommand signal:
                    writer.Write(SignalCableTag);
                    writer.Write(signal.PlayerId);
                    WriteCell(writer, signal.From);
                    WriteCell(writer, signal.To);
                    break;
                // One byte for the mode is followed by a four-byte threshold.
                case SetLogicGateCommand gate:
                    writer.Write(LogicGateTag);
                    writer.Write(gate.PlayerId);
                    WriteCell(writer, gate.Cell);
                    writer.Write((byte)gate.Mode);
                    writer.Write(gate.Threshold);
                    break;
                // The output index is one byte and the filter a four-byte value.
                case SetSorterFilterCommand filter:
                    writer.Write(SorterFilterTag);
                    writer.Write(filter.PlayerId);
                    WriteCell(writer, filter.Cell);
                    writer.Write((byte)filter.Output);
                    writer.Write(filter.Filter);
                    break;
                case SetUnlimitedMaterialsCommand unlimited:
                    writer.Write(UnlimitedTag);
                    writer.Write(unlimited.PlayerId);
                    writer.Write(unlimited.TargetPlayerId);
                    writer.Write(unlimited.On);
                    break;
                case ShopCommand shop:
                    writer.Write(ShopTag);
                    writer.Write(shop.PlayerId);
                    writer.Write(shop.ItemId);
                    writer.Write(shop.Color);
                    break;
                case ScanCommand scan:
                    writer.Write(ScanTag);
                    writer.Write(scan.PlayerId);
                    WriteCell(writer, scan.Centre);
                    break;
                // The offer index is narrowed to one byte, so only its low eight bits come back;
                // an offer of 300 reads back as 44.
                case ChooseContractCommand chosen:
                    writer.Write(ChooseContractTag);
                    writer.Write(chosen.PlayerId);
                    writer.Write((byte)chosen.Offer);
                    break;
                // The count byte is clamped to 16 and the loop stops at the same bound, so the
                // count always matches the IDs that follow. With 20 stations the record holds 16
                // and the first 16 IDs. Train and station IDs are eight-byte longs.
                case SetTrainScheduleCommand timetable:
                    writer.Write(SetTrainScheduleTag);
                    writer.Write(timetable.PlayerId);
                    writer.Write(timetable.TrainId);
                    writer.Write((byte)Math.Min(16, timetable.StationIds.Count));
                    for (int index = 0; index < timetable.StationIds.Count && index < 16; index++)
                        writer.Write(timetable.StationIds[index]);
                    break;
                // Nothing of the record has been written when this throws, since each case writes
                // its own tag.
                default:
                    throw new InvalidDataException("No encoding for " + command.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Decodes one command. A non-null <paramref name="playerIdOverride"/> re-attributes it to that
        /// player.
        /// </summary>
        public static SimCommand Read(BinaryReader reader, int? playerIdOverride = null)
        {
            // Every record starts with a tag and a player ID, so both are read before the switch.
            byte tag = reader.ReadByte();
            int playerId = reader.ReadInt32();
            // The stored ID is always consumed, even when overridden, which keeps the reader
            // aligned; the override only changes which player the command is credited to.
            int player = playerIdOverride ?? playerId;
            switch (tag)
            {
                // Both placement tags share one layout up to the facing byte. Only the
                // level-explicit tag has a trailing level byte; a plain placement is built at
                // level 0.
                case PlaceTag:
                case PlaceOnLevelTag:
                {
                    int definitionId = reader.ReadInt32();
                    GridPos origin = ReadCell(reader);
                    // Masking with 3 keeps the low two bits, so any byte maps to one of four
                    // facings; 6, for example, becomes 2.
                    var facing = (Direction)(reader.ReadByte() & 3);
                    int level = tag == PlaceOnLevelTag ? reader.ReadByte() : 0;
                    return new PlaceBuildingCommand(player, definitionId, origin, facing, level);
                }
                case RemoveTag:
                    // A plain removal record has no level byte and removes at level 0.
                    return new RemoveBuildingCommand(player, ReadCell(reader), 0);
                case RemoveOnLevelTag:
                {
                    GridPos cell = ReadCell(reader);
                    // The cell's two Int32s are taken before the level byte, in record order.
                    return new RemoveBuildingCommand(player, cell, reader.ReadByte());
                }
                case SetRecipeTag:
                {
                    GridPos cell = ReadCell(reader);
                    return new SetRecipeCommand(player, cell, reader.ReadInt32());
                }
                case SetPlayerNameTag:
                {
                    int target = reader.ReadInt32();
                    return new SetPlayerNameCommand(player, target, reader.ReadString());
                }
                case ToggleCableTag:
                {
                    GridPos from = ReadCell(reader);
                    return new ToggleCableCommand(player, from, ReadCell(reader));
                }
                case MoveItemsTag:
                {
                    GridPos building = ReadCell(reader);
                    bool toPlayer = reader.ReadBoolean();
                    var type = (ItemType)reader.ReadInt32();
                    int count = reader.ReadInt32();
                    var section = (ContainerSection)reader.ReadByte();
                    return new MoveItemsCommand(player, building, toPlayer, type, count, section);
                }
                case ConnectCableTag:
                {
                    GridPos from = ReadCell(reader);
                    int fromPoint = reader.ReadByte();
                    GridPos to = ReadCell(reader);
                    // The from-cell, from-socket and to-cell are read into locals in stream order,
                    // and the last byte becomes the to-socket.
                    return new ConnectCableCommand(player, from, fromPoint, to, reader.ReadByte());
                }
                case DisconnectCableTag:
                {
                    GridPos building = ReadCell(reader);
                    return new DisconnectCableCommand(player, building, reader.ReadByte());
                }
                case MoveBuildingTag:
                {
                    GridPos cell = ReadCell(reader);
                    int level = reader.ReadByte();
                    GridPos newOrigin = ReadCell(reader);
                    // The facing is masked to its low two bits, as in placement.
                    return new MoveBuildingCommand(player, cell, level, newOrigin, (Direction)(reader.ReadByte() & 3));
                }
                case DiscardItemsTag:
                {
                    var type = (ItemType)reader.ReadInt32();
                    return new DiscardItemsCommand(player, type, reader.ReadInt32());
                }
                case UnlockNodeTag:
                    return new UnlockNodeCommand(player, reader.ReadInt32());
                case HandMineTag:
                    return new HandMineCommand(player, ReadCell(reader));
                case GiveItemsTag:
                {
                    int target = reader.ReadInt32();
                    var type = (ItemType)reader.ReadInt32();
                    return new GiveItemsCommand(player, target, type, reader.ReadInt32());
                }
                case SignalCableTag:
                {
                    GridPos from = ReadCell(reader);
                    return new ToggleSignalCableCommand(player, from, ReadCell(reader));
                }
                case LogicGateTag:
                {
                    GridPos cell = ReadCell(reader);
                    var mode = (LogicMode)reader.ReadByte();
                    return new SetLogicGateCommand(player, cell, mode, reader.ReadInt32());
                }
                case SorterFilterTag:
                {
                    GridPos cell = ReadCell(reader);
                    int output = reader.ReadByte();
                    return new SetSorterFilterCommand(player, cell, output, reader.ReadInt32());
                }
                case UnlimitedTag:
                {
                    int target = reader.ReadInt32();
                    return new SetUnlimitedMaterialsCommand(player, target, reader.ReadBoolean());
                }
                case ShopTag:
                {
                    int itemId = reader.ReadInt32();
                    return new ShopCommand(player, itemId, reader.ReadInt32());
                }
                case ScanTag:
                    return new ScanCommand(player, ReadCell(reader));
                case ChooseContractTag:
                    // The offer comes back as a value from 0 to 255.
                    return new ChooseContractCommand(player, reader.ReadByte());
                case SetTrainScheduleTag:
                {
                    // The count byte sizes the array directly, so a read schedule holds 0 to 255
                    // eight-byte station IDs.
                    long trainId = reader.ReadInt64();
                    var stations = new long[reader.ReadByte()];
                    for (int index = 0; index < stations.Length; index++) stations[index] = reader.ReadInt64();
                    return new SetTrainScheduleCommand(player, trainId, stations);
                }
                default:
                    // The reader is left just past the tag and player ID; records carry no length,
                    // so there is no way here to skip to the next one.
                    throw new InvalidDataException($"Unknown command type {tag}.");
            }
        }

        /// <summary>
        /// A cell is two Int32s, X then Z, eight bytes in all.
        /// </summary>
        private static void WriteCell(BinaryWriter writer, GridPos cell)
        {
            writer.Write(cell.X);
            writer.Write(cell.Z);
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the first Int32 read becomes X and the second
        /// Z, matching WriteCell.
        /// </summary>
        private static GridPos ReadCell(BinaryReader reader) => new GridPos(reader.ReadInt32(), reader.ReadInt32());
    }
}

using System.Collections.Generic;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    /// <summary>
    /// A container (spec §8.10) with a fixed number of slots: a crate stocks and releases with no belt at all,
    /// while a container hands one item a tick to its output belts in turn, taking whichever of its kinds it
    /// holds first. Made of stacks rather than counts alone, the way <see cref="FenraTix.Simulation.Items.Inventory"/>
    /// stores everything else.
    /// </summary>
    public sealed class CrateEntity : Entity
    {
        public const int Slots = 10;
        public const int ContainerSlots = 50;

        private int _nextSide;

        internal CrateEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing)
            : base(id, definition, origin, facing)
        {
            // A crate gets 10 slots; every other kind that uses this class gets 50.
            Contents = new Inventory(definition.Kind == BuildingKind.Crate ? Slots : ContainerSlots);
        }

        /// <summary>A container feeds belts; a crate works by hand.</summary>
        public bool UsesBelts => Definition.Kind != BuildingKind.Crate;

        /// <summary>True for the train loading and unloading stations.</summary>
        public bool IsTrainStation => Definition.Kind == BuildingKind.LoadingStation || Definition.Kind == BuildingKind.UnloadingStation;

        public int Capacity => Contents.Capacity;

        /// <summary>True for a spill crate, which cost its player nothing.</summary>
        internal bool PlacedFree { get; set; }

        public Inventory Contents { get; }

        public int TotalCount => Contents.Total;

        public int CountOf(ItemType type) => Contents.CountOf(type);

        internal bool TryStore(ItemType type) => Contents.Add(type, 1) == 1;

        internal bool AcceptsAt(GridPos cell, Direction moveDirection)
        {
            foreach (PortDefinition port in Definition.Ports)
            {
                if (port.Flow == PortFlow.Input && moveDirection == Facing && PortInsideCell(port) == cell)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Hand a single item to one attached belt per tick, cycling through the ports so they share evenly.</summary>
        internal override void Update(SimWorld simulation)
        {
            // Crates never push items out on their own, so they are treated as empty here.
            ItemType held = UsesBelts ? Contents.FirstType() : ItemType.None;
            if (held == ItemType.None)
            {
                return;
            }

            IReadOnlyList<PortDefinition> ports = Definition.Ports;
            for (int step = 0; step < ports.Count; step++)
            {
                // Round-robin starts at the port after the last one that succeeded. The cursor
                // moves only on success, so a blocked port does not skip its turn.
                int index = (_nextSide + step) % ports.Count;
                PortDefinition port = ports[index];
                if (port.Flow != PortFlow.Output) continue;
                if (simulation.TryEmit(held, PortCell(port), Facing, Level))
                {
                    Contents.Remove(held, 1);
                    _nextSide = (index + 1) % ports.Count;
                    return;
                }
            }
        }

        internal override void Save(BinaryWriter writer)
        {
            writer.Write(_nextSide);
            writer.Write(PlacedFree);
            Contents.Save(writer);
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            _nextSide = reader.ReadInt32();
            PlacedFree = world.LoadingSaveVersion >= 15 && reader.ReadBoolean();
            // Versions below 5 stored one count per item type rather than slot stacks; those
            // counts are added as stacks.
            if (world.LoadingSaveVersion >= 5)
            {
                Contents.Load(reader);
                return;
            }

            int kinds = reader.ReadInt32();
            for (int index = 0; index < kinds; index++)
            {
                Contents.Add((ItemType)index, reader.ReadInt32());
            }
        }
    }
}

/*
 * Models a fuel-burning generator. TryInsertFuel fills a hopper of up to FuelCapacity items, and
 * Stoke burns one item into stored energy when the store is below the rating. Produce records the
 * output and drains the store. AvailableKw is capped by both the rating and the stored energy, and
 * it is zero without water. The fuel type and the energy per item depend on the definition kind.
 */
using System;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    // Fuel goes into a ten-item hopper and is burned into stored energy when the store
    // runs low. Power is produced only while the boiler has water.
    public sealed class StokerBoilerEntity : Entity
    {
        public const int FuelCapacity = 10;
        public const long EnergyPerCoal = 6 * 1000 * 1000;

        private int _fuel;
        private long _energy;

        internal StokerBoilerEntity(long id, BuildingDefinition definition,
            GridPos origin, Direction facing) : base(id, definition, origin, facing)
        {
            definition.TryGetPort(PortFlow.Input, out PortDefinition input);
            InputPort = input;
        }

        public PortDefinition InputPort { get; }

        public ItemType FuelType
        {
            get
            {
                if (Definition.Kind == BuildingKind.SteamPlant) return ItemType.PressurizedFuel;
                if (Definition.Kind == BuildingKind.FusionCore) return ItemType.IridiumBillet;
                return ItemType.AnthraciteCoal;
            }
        }

        /// <summary>
        /// The rating times a per-kind multiplier; for example, a 1000 kW steam plant gains 300000
        /// per item.
        /// </summary>
        public long EnergyPerFuel => Definition.PowerOutputKw * (
            Definition.Kind == BuildingKind.SteamPlant ? 300L
            : Definition.Kind == BuildingKind.FusionCore ? 3600L : 240L);

        public int Fuel => _fuel;
        public bool HasWater { get; internal set; }
        public int OutputKw { get; private set; }

        /// <summary>
        /// For example, a rating of 500 with 200 stored gives 200.
        /// </summary>
        internal int AvailableKw => HasWater
            ? (int)Math.Min(Definition.PowerOutputKw, _energy)
            : 0;

        public MachineStatus GetStatus(out StatusReason reason)
        {
            // Checks run in order: water, then fuel, then grid, so a dry boiler reports NoWater
            // even when it is also out of fuel.
            if (!HasWater) { reason = StatusReason.NoWater; return MachineStatus.Error; }
            // Stored energy with an empty hopper still counts as fuelled.
            if (_fuel == 0 && _energy == 0) { reason = StatusReason.NoFuel; return MachineStatus.Error; }
            if (!IsOnPowerGrid) { reason = StatusReason.NotConnected; return MachineStatus.Error; }
            reason = OutputKw > 0 ? StatusReason.None : StatusReason.Standby;
            return OutputKw > 0 ? MachineStatus.Working : MachineStatus.Idle;
        }

        internal int TakeFuel(int max)
        {
            int taken = Math.Min(max, _fuel);
            _fuel -= taken;
            return taken;
        }

        internal bool TryInsertFuel(ItemType type)
        {
            if (type != FuelType || _fuel >= FuelCapacity) return false;
            _fuel++;
            return true;
        }

        internal void Stoke(SimWorld world = null)
        {
            // Burns at most one item per call, and only when the store is under the rating, so the
            // store stays below the rating plus one item's energy.
            if (_energy >= Definition.PowerOutputKw || _fuel <= 0) return;
            _fuel--;
            _energy += EnergyPerFuel;
            // Without a world, the item is burned but not counted in stats.
            world?.Stats.Consume(FuelType, 1);
        }

        internal void Produce(int kw)
        {
            OutputKw = kw;
            // Subtracts kw from the store as given; nothing here clamps it.
            _energy -= kw;
        }

        internal override void Update(SimWorld simulation)
        {
        }

        internal override void Save(BinaryWriter writer)
        {
            writer.Write(_fuel);
            writer.Write(_energy);
            writer.Write(OutputKw);
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            _fuel = reader.ReadInt32();
            _energy = reader.ReadInt64();
            OutputKw = reader.ReadInt32();
        }
    }
}

/*
 * Fixes its output when constructed. It counts water cells in a square reaching Radius cells past
 * the footprint on every side, then scales that count between the turbine minimum and maximum
 * ratings. It has no per-tick work and no saved state.
 */
using System;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation.Entities
{
    // Output scales with the number of water cells around its footprint, counted once
    // when it is placed.
    public sealed class HydroTurbineEntity : Entity
    {
        private const int Radius = 4;

        internal HydroTurbineEntity(long id, BuildingDefinition definition, GridPos origin,
            Direction facing, WorldMap map) : base(id, definition, origin, facing)
        {
            int wet = 0;
            for (int dx = -Radius; dx < Size + Radius; dx++)
            for (int dz = -Radius; dz < Size + Radius; dz++)
            {
                GridPos cell = new GridPos(origin.X + dx, origin.Z + dz);
                if (map.IsInside(cell) && map.IsWater(cell)) wet++;
            }
            // The first 16 wet cells add nothing, and output is full at 64 beyond them; for
            // example, 48 wet cells give 32/64, halfway from min to max.
            int weak = Math.Max(0, wet - 16);
            OutputKw = BuildingDefinitions.HydroTurbineMinKw +
                (BuildingDefinitions.HydroTurbineMaxKw - BuildingDefinitions.HydroTurbineMinKw) * Math.Min(64, weak) / 64;
        }

        public int OutputKw { get; }
        internal override void Update(SimWorld simulation) { }
    }
}

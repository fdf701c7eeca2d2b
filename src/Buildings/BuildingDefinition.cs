using System;
using System.Collections.Generic;

namespace FenraTix.Simulation.Buildings
{
    /// <summary>
    /// Static data shared by every instance of a building: what it is called, how
    /// big its footprint is, and which faces carry item ports. Matches the POCO
    /// data objects in docs/01_PROTOTYPE_SPEC.md section 3.
    ///
    /// <para>Plain data with no Unity types, so it stays testable without a scene.</para>
    /// </summary>
    public sealed class BuildingDefinition
    {
        /// <summary>
        /// Ports and recipes are optional. A null for either becomes an empty list, so those
        /// properties are never null.
        /// </summary>
        public BuildingDefinition(
            int id,
            string name,
            BuildingKind kind,
            int size,
            PortDefinition[] ports = null,
            Recipe[] recipes = null,
            int powerUseKw = 0,
            int powerOutputKw = 0,
            int poleReach = 0,
            int rise = 0,
            int cablePoints = 0)
        {
            // A size below 1 would leave no footprint, so it is rejected here and not at placement
            // time.
            if (size < 1) throw new ArgumentOutOfRangeException(nameof(size), size, "A building covers at least one cell.");

            Id = id;
            Name = name;
            Kind = kind;
            Size = size;
            Ports = ports ?? Array.Empty<PortDefinition>();
            Recipes = recipes ?? Array.Empty<Recipe>();
            PowerUseKw = powerUseKw;
            PowerOutputKw = powerOutputKw;
            PoleReach = poleReach;
            Rise = rise;
            CablePoints = cablePoints;
        }

        public int Id { get; }
        public string Name { get; }
        public BuildingKind Kind { get; }

        /// <summary>Footprint edge length in cells; the building occupies Size x Size.</summary>
        public int Size { get; }

        public IReadOnlyList<PortDefinition> Ports { get; }
        public IReadOnlyList<Recipe> Recipes { get; }
        public int PowerUseKw { get; }
        public int PowerOutputKw { get; }

        /// <summary>How far a power pole reaches; zero for every building that is not a pole.</summary>
        public int PoleReach { get; }

        /// <summary>Metres a cell's flat top is raised by this building's foundation. Zero for everything
        /// that is not a ramp, which leaves the map's heightmap exactly as the build phase carved it.</summary>
        public int Rise { get; }

        /// <summary>How many cables can attach to this building.</summary>
        public int CablePoints { get; }

        /// <summary>
        /// A nonzero rise in either direction marks a ramp. Ramp Down's -1 counts as a ramp too.
        /// </summary>
        public bool IsRamp => Rise != 0;

        /// <summary>Conveyors and pipes can be raised above the ground.</summary>
        public bool CanBeElevated =>
            Kind == BuildingKind.Conveyor ||
            Kind == BuildingKind.Pipe;

        /// <summary>Solid machines and storage rest on a foundation tile rather
        /// than replacing one.</summary>
        public bool CanStandOnFoundation =>
            !CanBeElevated &&
            Kind != BuildingKind.Foundation &&
            Kind != BuildingKind.Drill &&
            Kind != BuildingKind.WellPump &&
            Kind != BuildingKind.Wellhead &&
            // Every building that refuses slope refuses a platform exactly as it refuses a slope:
            // being carried on a light pad does not make a locomotive walk uphill.
            Kind != BuildingKind.Rail &&
            Kind != BuildingKind.RailSignal &&
            Kind != BuildingKind.Locomotive &&
            // A turbine lives in the water, where no deck goes.
            Kind != BuildingKind.HydroTurbine;

        /// <summary>
        /// True for anything that sits at a chosen height: raised conveyors and pipes, foundations,
        /// and machines that can stand on them.
        /// </summary>
        public bool UsesBuildLevel =>
            CanBeElevated || Kind == BuildingKind.Foundation || CanStandOnFoundation;

        /// <summary>
        /// Whether the building needs flat ground under its footprint.
        /// </summary>
        public bool RequiresFlatGround =>
            Kind != BuildingKind.Conveyor &&
            Kind != BuildingKind.Pipe &&
            Kind != BuildingKind.Foundation &&
            Kind != BuildingKind.Rail &&
            Kind != BuildingKind.RailSignal &&
            // Deep water has no bottom to carry the tile.
            Kind != BuildingKind.HydroTurbine;

        /// <summary>
        /// Returns the first port with the given flow in list order. For buildings with two inputs,
        /// such as the container, only column 0's port is found.
        /// </summary>
        public bool TryGetPort(PortFlow flow, out PortDefinition port)
        {
            foreach (PortDefinition candidate in Ports)
            {
                if (candidate.Flow == flow) { port = candidate; return true; }
            }
            // When nothing matches, port is left at its default value and must not be used.
            port = default;
            return false;
        }
    }
}

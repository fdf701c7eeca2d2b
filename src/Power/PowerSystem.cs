using System;
using System.Collections.Generic;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Power
{
    /// <summary>Power grids made of cables run between buildings. Every tick each grid's
    /// turbines and renewables cover its demand first, then its batteries, then its stoker
    /// boilers; unmet demand lowers every consumer's satisfaction equally, and what the
    /// producers could have given but nobody took charges the batteries.</summary>
    public sealed class PowerSystem
    {
        /// <summary>
        /// Every grid that has at least one cabled member, in the order their lowest-indexed member
        /// was met while rebuilding.
        /// </summary>
        public IReadOnlyList<PowerGrid> Grids => _grids;

        /// <summary>The cables between live buildings, as of the last rebuild.</summary>
        public IReadOnlyList<CableLink> Links => _links;

        /// <summary>Bumps whenever the grids are rebuilt.</summary>
        public int Version { get; private set; }
        /// <summary>
        /// Each cable is stored with the lower entity id as end A (see Connect), though old saves
        /// may break that order.
        /// </summary>
        private readonly List<Cable> _cables = new();
        private readonly List<PowerGrid> _grids = new();
        private readonly List<CableLink> _links = new();
        /// <summary>
        /// Entity id to its grid; only cabled powered buildings and poles appear here.
        /// </summary>
        private readonly Dictionary<long, PowerGrid> _gridOf = new();
        /// <summary>
        /// Starts true so the first tick builds the grids before any balancing.
        /// </summary>
        private bool _dirty = true;

        /// <summary>The satisfaction a hand-cranked machine keeps when no grid powers it.</summary>
        public const int UnpoweredDrillSatisfaction = 250;

        /// <summary>How long a cable may be when no Power Pole at either end limits it.</summary>
        public const int MachineCableReach = 12;

        /// <summary>True when this machine can be run by hand: a Drill always, a Smelter or
        /// Shaper when buildings cost something.</summary>
        public static bool IsHandCranked(Entity entity, SimWorld world)
        {
            // A Drill qualifies whatever the cost setting; Smelters and Shapers only when building
            // costs are on.
            return (world.BuildingCosts && (entity.Definition.Kind == BuildingKind.Smelter || entity.Definition.Kind == BuildingKind.Shaper)) || entity is DrillEntity;
        }

        /// <summary>
        /// Whether a building takes part in a power grid at all: it draws power, or it is a
        /// producer or store. Power Poles are neither and are added to grids separately.
        /// </summary>
        public static bool IsPowered(Entity entity)
        {
            return entity.Definition.PowerUseKw > 0
                || entity is StokerBoilerEntity
                || entity is HydroTurbineEntity
                || entity is RenewableEntity
                || entity is BatteryEntity;
        }

        /// <summary>The grid this entity belongs to, or null when it is on none.</summary>
        public PowerGrid GridOf(Entity entity)
            => _gridOf.TryGetValue(entity.Id, out var grid) ? grid : null;

        /// <summary>
        /// Null on either side means no cable rather than an exception.
        /// </summary>
        public bool HasCable(Entity a, Entity b)
            => a != null && b != null && IndexOfPair(a.Id, b.Id) >= 0;

        /// <summary>
        /// The lowest-numbered point with no cable on it, or -1 when all are taken; -1 is then
        /// turned down by ConnectProblem.
        /// </summary>
        public int FreePoint(Entity entity)
        {
            for (var point = 0; point < entity.Definition.CablePoints; point++)
            {
                if (!IsPointUsed(entity, point))
                    return point;
            }

            return -1;
        }

        public bool IsPointUsed(Entity entity, int point)
            => IndexAt(entity.Id, point) >= 0;

        /// <summary>How many of this entity's connection points hold a cable.</summary>
        public int UsedPoints(Entity entity)
        {
            var used = 0;
            foreach (var cable in _cables)
            {
                if (cable.Touches(entity.Id))
                    used++;
            }

            return used;
        }

        /// <summary>The cable at this connection point and the point on its other end, for
        /// drawing a cable already run -- from whichever end it is asked from.</summary>
        public bool TryGetCable(Entity entity, int point, out CableLink link)
        {
            // Reads the links from the last rebuild, so a cable added since then is not seen until
            // the next tick.
            foreach (var cable in _links)
            {
                if ((cable.A == entity && cable.PointA == point) || (cable.B == entity && cable.PointB == point))
                {
                    link = cable;
                    return true;
                }
            }

            link = default;
            return false;
        }

        /// <summary>Why no cable may run between these two buildings, or null when one may.</summary>
        public static string CableProblem(Entity a, Entity b)
        {
            if (a == null || b == null || a == b)
                return "Choose two different buildings.";

            foreach (var entity in new[] { a, b })
            {
                if (entity.Definition.CablePoints == 0)
                    return $"A {entity.Definition.Name} takes no cables.";
            }

            // Distance is measured between the nearest cells of the two footprints, not their
            // origins. Example: a 2-cell building at X 0 and one at X 5 are 4 apart on that axis;
            // with 3 across, 16 + 9 = 25 is within a reach of 5.
            var reach = Reach(a, b);
            var gap = Gap(a.Origin.X, a.Size, b.Origin.X, b.Size);
            var across = Gap(a.Origin.Z, a.Size, b.Origin.Z, b.Size);
            // Squared in long so large coordinates cannot overflow int.
            var distanceSquared = gap * gap + across * across;
            return distanceSquared <= (long)reach * reach
                ? null
                : $"Too far: this cable can be at most {reach} cells long.";
        }

        /// <summary>How long a cable between A and B may be: the shorter reach of a Power
        /// Pole at either end, otherwise <see cref="MachineCableReach"/>.</summary>
        public static int Reach(Entity a, Entity b)
        {
            // int.MaxValue stands for "no pole here", so the smaller of two poles' reaches wins.
            var byPole = Math.Min(
                a is PowerPoleEntity poleA ? poleA.Reach : int.MaxValue,
                b is PowerPoleEntity poleB ? poleB.Reach : int.MaxValue);
            return byPole == int.MaxValue ? MachineCableReach : byPole;
        }

        /// <summary>Null when the two buildings may be joined at these points: different
        /// buildings, close enough, each point valid and free, and not already joined;
        /// otherwise why not.</summary>
        public string ConnectProblem(Entity a, int pointA, Entity b, int pointB)
        {
            var problem = CableProblem(a, b);
            if (problem != null)
                return problem;

            foreach (var end in new[] { (a, pointA), (b, pointB) })
            {
                var (entity, point) = end;
                // A point of -1 from FreePoint lands here, which is why the message speaks of
                // every point being in use.
                if (point < 0 || point >= entity.Definition.CablePoints)
                    return $"Every connection point on the {entity.Definition.Name} is in use ({entity.Definition.CablePoints}).";

                if (IsPointUsed(entity, point))
                    return $"That connection point on the {entity.Definition.Name} already has a cable.";
            }

            return HasCable(a, b) ? "These two are already joined by a cable." : null;
        }

        /// <summary>The distance between the nearest cells of two spans along one axis,
        /// 0 where they overlap.</summary>
        private static long Gap(int start1, int size1, int start2, int size2)
        {
            var end1 = start1 + size1 - 1;
            var end2 = start2 + size2 - 1;
            // Example: spans 0..1 and 5..6 give 5 - 1 = 4.
            return start2 > end1 ? start2 - end1 : start1 > end2 ? start1 - end2 : 0;
        }

        /// <summary>Asks for the grids to be rebuilt on the next tick.</summary>
        internal void MarkDirty() => _dirty = true;

        /// <summary>Runs a cable between two connection points, unless
        /// <see cref="ConnectProblem"/> objects.</summary>
        internal void Connect(Entity a, int pointA, Entity b, int pointB)
        {
            if (ConnectProblem(a, pointA, b, pointB) != null)
                return;

            // Keeping the lower id first gives one cable a single stored form whichever end it was
            // made from.
            _cables.Add(a.Id < b.Id
                ? new Cable(a.Id, pointA, b.Id, pointB)
                : new Cable(b.Id, pointB, a.Id, pointA));
            _dirty = true;
        }

        /// <summary>Drops whatever cable ends at this connection point, if any.</summary>
        internal void Disconnect(Entity entity, int point)
        {
            if (entity == null)
                return;

            var index = IndexAt(entity.Id, point);
            if (index < 0)
                return;

            _cables.RemoveAt(index);
            _dirty = true;
        }

        /// <summary>Joins two buildings at the next free point of each, or -- if they
        /// already are joined -- drops that cable.</summary>
        internal void ToggleCable(Entity a, Entity b)
        {
            if (a == null || b == null)
                return;

            var index = IndexOfPair(a.Id, b.Id);
            if (index >= 0)
            {
                _cables.RemoveAt(index);
                _dirty = true;
            }
            else
                Connect(a, FreePoint(a), b, FreePoint(b));
        }

        /// <summary>Every cable this building has, each with what is on its other
        /// end, the point it occupies here and the point it occupies there.</summary>
        internal List<(long Other, int PointHere, int PointThere)> CablesOf(Entity entity)
        {
            var cables = new List<(long, int, int)>();
            foreach (var cable in _cables)
            {
                if (cable.A == entity.Id)
                    cables.Add((cable.B, cable.PointA, cable.PointB));
                else if (cable.B == entity.Id)
                    cables.Add((cable.A, cable.PointB, cable.PointA));
            }

            return cables;
        }

        /// <summary>A building being taken away takes its cables with it.</summary>
        internal void RemoveCablesOf(Entity entity)
        {
            // Only marks the grids dirty when a cable actually went, so removing an uncabled
            // building costs no rebuild.
            if (_cables.RemoveAll(cable => cable.Touches(entity.Id)) > 0)
                _dirty = true;
        }

        /// <summary>Writes every cable with both ends and both points.</summary>
        internal void SaveCables(BinaryWriter writer)
        {
            writer.Write(_cables.Count);
            foreach (var cable in _cables)
            {
                writer.Write(cable.A);
                writer.Write(cable.PointA);
                writer.Write(cable.B);
                writer.Write(cable.PointB);
            }
        }

        /// <summary>Reads the cables back. Saves before version 6 hold only the two ids, so
        /// each end gets the point after the cables already read that touch it.</summary>
        internal void LoadCables(BinaryReader reader, int saveVersion)
        {
            _cables.Clear();
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                if (saveVersion >= 6)
                {
                    // Arguments are evaluated left to right in C#, which matches the write order:
                    // id A, point A, id B, point B.
                    _cables.Add(new Cable(reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt64(), reader.ReadInt32()));
                }
                else
                {
                    var a = reader.ReadInt64();
                    var b = reader.ReadInt64();
                    // The point is how many cables already read touch that end, so an entity's old
                    // cables get points 0, 1, 2 in file order.
                    _cables.Add(new Cable(a, CountTouching(a), b, CountTouching(b)));
                }
            }

            _dirty = true;
        }

        private int CountTouching(long id)
        {
            var count = 0;
            foreach (var cable in _cables)
            {
                if (cable.Touches(id))
                    count++;
            }

            return count;
        }

        /// <summary>Which cable joins A and B, in either order (for the tool's toggle).</summary>
        private int IndexOfPair(long a, long b)
        {
            for (var i = 0; i < _cables.Count; i++)
            {
                if (_cables[i].Joins(a, b))
                    return i;
            }

            return -1;
        }

        /// <summary>Which cable ends at this connection point (for taking one up).</summary>
        private int IndexAt(long id, int point)
        {
            for (var i = 0; i < _cables.Count; i++)
            {
                if (_cables[i].Uses(id, point))
                    return i;
            }

            return -1;
        }

        internal void Tick(SimWorld world)
        {
            if (_dirty)
                Rebuild(world);

            // A powered machine on no grid gets nothing, unless it can be cranked by hand.
            foreach (var entity in world.Entities)
            {
                // With power needs off every building runs at full satisfaction, grid or not;
                // Balance then keeps grid members at full as well.
                if (!world.MachinesNeedPower)
                    entity.PowerSatisfaction = 1000;
                else if (entity.Definition.PowerUseKw > 0 && !entity.IsOnPowerGrid)
                    entity.PowerSatisfaction = IsHandCranked(entity, world) ? UnpoweredDrillSatisfaction : 0;
            }

            foreach (var grid in _grids)
                Balance(grid, world);
        }

        private static void Balance(PowerGrid grid, SimWorld world)
        {
            // What the turbines and renewables can give this instant.
            long producible = 0;
            foreach (var turbine in grid.Turbines)
                producible += turbine.OutputKw;
            foreach (var panel in grid.Renewables)
                producible += panel.AvailableKw(world);

            // What the batteries can give back this instant.
            long fromBatteries = 0;
            foreach (var battery in grid.Batteries)
                fromBatteries += battery.AvailableKw;

            // What the stoker boilers can burn Coal for.
            long fromGenerators = 0;
            foreach (var generator in grid.Generators)
            {
                // Stoking comes before AvailableKw is read, so each boiler offers what it holds
                // after this tick's fuel.
                generator.Stoke(world);
                fromGenerators += generator.AvailableKw;
            }

            var producedCapacity = producible + fromBatteries + fromGenerators;
            long demand = 0;
            foreach (var consumer in grid.Consumers)
                demand += consumer.PowerDemandKw;

            var generated = Math.Min(producedCapacity, demand);
            // Satisfaction is in permille, capped at 1000. Example: 600 kW of capacity against 800
            // kW of demand gives 750; no capacity at all gives 0 even with no demand, and demand 0
            // with capacity gives 1000.
            var portion = producedCapacity == 0 ? 0
                : demand == 0 ? 1000
                    : (int)Math.Min(1000L, producedCapacity * 1000L / demand); // permille of what everyone bid

            grid.CapacityKw = producedCapacity;
            grid.DemandKw = demand;
            grid.SupplyKw = generated;
            grid.Satisfaction = portion;

            // Spend what is generated in order: turbines and renewables, then the batteries,
            // then the boilers -- each producer in a group in proportion to what it can give.
            var producedUsed = Math.Min(producible, generated);
            var forBatteries = Math.Min(fromBatteries, generated - producedUsed);
            var forGenerators = generated - producedUsed - forBatteries;
            foreach (var panel in grid.Renewables)
                panel.OutputKw = producible == 0 ? 0 : (int)(panel.AvailableKw(world) * producedUsed / producible);

            // What the producers could give but nobody took charges the batteries that are
            // not discharging, in proportion to their room.
            var surplus = producible - producedUsed;
            var roomTotal = 0L;
            foreach (var battery in grid.Batteries)
                roomTotal += battery.RoomKw;
            foreach (var battery in grid.Batteries)
            {
                // Integer division truncates, so the batteries' shares may sum to slightly less
                // than forBatteries.
                var discharge = fromBatteries == 0 ? 0 : battery.AvailableKw * forBatteries / fromBatteries;
                // A battery that is discharging this tick takes no charge, and the charge never
                // exceeds the total room.
                var charge = discharge > 0 || roomTotal == 0
                    ? 0
                    : battery.RoomKw * Math.Min(surplus, roomTotal) / roomTotal;
                // Positive flow discharges and negative charges.
                battery.Flow((int)(discharge - charge));
            }
            foreach (var generator in grid.Generators)
                generator.Produce(fromGenerators == 0 ? 0 : (int)(generator.AvailableKw * forGenerators / fromGenerators));

            // Every machine on the grid gets the portion, unless the game runs without power
            // needs; a hand-cranked machine never falls below its unpowered floor.
            foreach (var consumer in grid.Consumers)
            {
                // Without power needs the floor is full satisfaction regardless of the portion.
                var floor = world.MachinesNeedPower ? portion : 1000;
                consumer.PowerSatisfaction = IsHandCranked(consumer, world) ? Math.Max(floor, UnpoweredDrillSatisfaction) : floor;
            }
        }

        /// <summary>Rebuilds the grids from the cables: drops cables whose ends are gone,
        /// joins cabled buildings into grids and sorts each member by what it does.</summary>
        private void Rebuild(SimWorld world)
        {
            // Cleared first so a tick running while cables change still rebuilds once.
            _dirty = false;
            Version++;
            _grids.Clear();
            _links.Clear();
            _gridOf.Clear();

            var nodes = new List<Entity>();
            var indexOf = new Dictionary<long, int>(); // entity id -> node index
            var boilers = new List<StokerBoilerEntity>();
            var pumps = new List<WellPumpEntity>();
            foreach (var entity in world.Entities)
            {
                // Reset for every entity so a building left off all grids is not still marked as
                // on one.
                entity.IsOnPowerGrid = false;
                if (entity is PowerPoleEntity || IsPowered(entity))
                {
                    indexOf.Add(entity.Id, nodes.Count);
                    nodes.Add(entity);
                }

                if (entity is StokerBoilerEntity boiler)
                {
                    boiler.HasWater = false;
                    boilers.Add(boiler);
                }
                else if (entity is WellPumpEntity pump)
                {
                    pump.Boiler = null;
                    pumps.Add(pump);
                }
            }

            var parent = new int[nodes.Count];
            var cabled = new bool[nodes.Count];
            for (var i = 0; i < parent.Length; i++)
                parent[i] = i;

            // A cable whose end no longer stands goes with it.
            _cables.RemoveAll(cable => !indexOf.ContainsKey(cable.A) || !indexOf.ContainsKey(cable.B));
            foreach (var cable in _cables)
            {
                var a = indexOf[cable.A];
                var b = indexOf[cable.B];
                _links.Add(new CableLink(nodes[a], cable.PointA, nodes[b], cable.PointB));
                cabled[a] = true;
                cabled[b] = true;
                var rootA = Find(parent, a);
                var rootB = Find(parent, b);
                if (rootA != rootB)
                    parent[Math.Max(rootA, rootB)] = Math.Min(rootA, rootB);
            }

            var gridOfRoot = new Dictionary<int, PowerGrid>();
            for (var i = 0; i < nodes.Count; i++)
            {
                // A building with no cable forms no grid, even though it is a node.
                if (!cabled[i])
                    continue;

                var root = Find(parent, i);
                if (!gridOfRoot.TryGetValue(root, out var grid))
                {
                    // The grid takes the id of its root building, cast from long to int.
                    grid = new PowerGrid((int)nodes[root].Id);
                    gridOfRoot.Add(root, grid);
                    _grids.Add(grid);
                }

                var node = nodes[i];
                // Order matters: a building is sorted by its first matching type only, and
                // anything else draws power as a consumer.
                if (node is PowerPoleEntity pole)
                    grid.Poles.Add(pole);
                else if (node is RenewableEntity renewable)
                    grid.Renewables.Add(renewable);
                else if (node is BatteryEntity battery)
                    grid.Batteries.Add(battery);
                else if (node is HydroTurbineEntity turbine)
                    grid.Turbines.Add(turbine);
                else if (node is StokerBoilerEntity generator)
                    grid.Generators.Add(generator);
                else
                    grid.Consumers.Add(node);

                node.IsOnPowerGrid = true;
                _gridOf[node.Id] = grid;
            }

            // Runs on every power rebuild, so pipe lines are only reworked when the power system
            // is dirty.
            AssignWater(world, boilers, pumps);
        }

        /// <summary>Joins pipes, pumps, boilers, well heads and Crude-fed Crafters into pipe
        /// lines, then gives each boiler a free pump on its line and each Crafter a share of
        /// a well head on its line.</summary>
        private static void AssignWater(SimWorld world, List<StokerBoilerEntity> boilers, List<WellPumpEntity> pumps)
        {
            var nodes = new List<Entity>();
            var indexOf = new Dictionary<long, int>(); // entity id -> node index
            var wellheads = new List<WellheadEntity>();
            var crafters = new List<CrafterEntity>();
            foreach (var entity in world.Entities)
            {
                // Only Crafters that need Crude join pipe lines; others are left out entirely.
                var needsCrude = entity is CrafterEntity { NeedsCrude: true };
                if (entity is PipeEntity || entity is WellPumpEntity || entity is StokerBoilerEntity || entity is WellheadEntity || needsCrude)
                {
                    indexOf.Add(entity.Id, nodes.Count);
                    nodes.Add(entity);
                }

                if (entity is WellheadEntity wellhead)
                {
                    // Feeding counts Crafters claiming this well head and is recounted from zero
                    // each rebuild.
                    wellhead.Feeding = 0;
                    wellheads.Add(wellhead);
                }
                else if (needsCrude && entity is CrafterEntity crafter)
                {
                    crafter.CrudeSource = null;
                    crafters.Add(crafter);
                }
            }

            var parent = new int[nodes.Count];
            void JoinNodes(Entity a, Entity b)
            {
                var rootA = Find(parent, indexOf[a.Id]);
                var rootB = Find(parent, indexOf[b.Id]);
                if (rootA != rootB)
                    parent[Math.Max(rootA, rootB)] = Math.Min(rootA, rootB);
            }

            for (var i = 0; i < parent.Length; i++)
                parent[i] = i;

            var neighbours = new[]
            {
                Direction.North, Direction.East, Direction.South, Direction.West,
            };
            foreach (var node in nodes)
            {
                // A Pipe joins, on every level it spans, a neighbouring Pipe on that level or
                // a pipe-line building standing on that level.
                if (node is PipeEntity pipe)
                {
                    for (var y = pipe.Level; y <= pipe.TopLevel; y++)
                        foreach (var facing in neighbours)
                        {
                            var other = world.EntityAt(pipe.Origin.Step(facing), y);
                            // Other pipes only need to reach level y; any other building must
                            // stand exactly on y and be a pipe-line node.
                            if (other is PipeEntity otherPipe ? otherPipe.IsOnLevel(y) : other != null && other.Level == y && indexOf.ContainsKey(other.Id))
                                JoinNodes(pipe, other);
                        }
                }
                else if (node is WellPumpEntity pump)
                {
                    // A Well Pump joins every boiler beside it on its own level.
                    foreach (var boiler in boilers)
                    {
                        // Pumps join boilers directly by adjacency without a pipe; no other
                        // building pairs like this.
                        if (boiler.Level == pump.Level && Adjacent(boiler, pump.Origin))
                            JoinNodes(pump, boiler);
                    }
                }
            }

            // A line that reaches a well head carries Crude, so its boilers get no water; a
            // line that reaches a pump carries water, so its Crafters get no Crude.
            var carriesWater = new bool[nodes.Count];
            // Marks lines reaching a well head, whose boilers then get no water.
            var carriesCrude = new bool[nodes.Count];
            foreach (var pump in pumps)
                carriesWater[Find(parent, indexOf[pump.Id])] = true;

            foreach (var wellhead in wellheads)
                carriesCrude[Find(parent, indexOf[wellhead.Id])] = true;

            foreach (var boiler in boilers)
            {
                var root = Find(parent, indexOf[boiler.Id]);
                if (carriesCrude[root])
                    continue;

                foreach (var pump in pumps)
                {
                    // One pump feeds at most one boiler; boilers earlier in the list claim pumps
                    // first.
                    if (pump.Boiler == null && Find(parent, indexOf[pump.Id]) == root)
                    {
                        pump.Boiler = boiler;
                        boiler.HasWater = true;
                        break;
                    }
                }
            }

            // Each Crafter claims a feeding from the first well head on its line that still
            // has capacity.
            foreach (var crafter in crafters)
            {
                var root = Find(parent, indexOf[crafter.Id]);
                if (carriesWater[root])
                    continue;

                foreach (var wellhead in wellheads)
                {
                    // First come, first served: earlier Crafters fill a well head up to its
                    // Capacity before later ones get any.
                    if (wellhead.Feeding < wellhead.Capacity && Find(parent, indexOf[wellhead.Id]) == root)
                    {
                        wellhead.Feeding++;
                        crafter.CrudeSource = wellhead;
                        break;
                    }
                }
            }
        }

        /// <summary>Whether a cell lies exactly one cell off one of a building's sides,
        /// within that side's length.</summary>
        private static bool Adjacent(Entity building, GridPos cell)
        {
            var left = building.Origin.X;
            var back = building.Origin.Z;
            var right = left + building.Size - 1;
            var front = back + building.Size - 1;
            // Diagonal cells do not count: the cell must lie within the side's span.
            var sideBySide = (cell.X == left - 1 || cell.X == right + 1) && cell.Z >= back && cell.Z <= front;
            var endToEnd = (cell.Z == back - 1 || cell.Z == front + 1) && cell.X >= left && cell.X <= right;
            return sideBySide || endToEnd;
        }

        private static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                // Path halving: each step points a node at its grandparent, keeping later finds
                // short.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }

            return i;
        }

        /// <summary>One cable run between two connection points, exactly as it was
        /// made.</summary>
        private readonly struct Cable
        {
            public Cable(long a, int pointA, long b, int pointB)
            {
                A = a;
                PointA = pointA;
                B = b;
                PointB = pointB;
            }

            public long A { get; }
            public int PointA { get; }
            public long B { get; }
            public int PointB { get; }

            public bool Joins(long x, long y)
                => (A == x && B == y) || (A == y && B == x);

            public bool Uses(long id, int point)
                => (A == id && PointA == point) || (B == id && PointB == point);

            public bool Touches(long id)
                => A == id || B == id;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities
{
    /// <summary>
    /// A train: a locomotive and its carriages, running along the rails between the stations it has
    /// been given.
    /// </summary>
    public sealed class TrainEntity : Entity
    {
        /// <summary>Carriages behind the locomotive.</summary>
        public const int Cars = 2;

        /// <summary>The stacks a carriage carries.</summary>
        public const int StacksPerCar = 20;

        /// <summary>How far the locomotive travels each tick, in ten-thousandths of a cell.</summary>
        public const long Speed = 833;

        /// <summary>Each unit moves up to this many items a tick, through its station.</summary>
        private const int TransferPerTick = 4;

        /// <summary>How many ticks in a row with nothing moved before a train leaves its station.</summary>
        private const int IdleTicksToLeave = 60;

        /// <summary>The longest a train stays at one station, however much is still being moved.</summary>
        private const int MaxStopTicks = 1200;

        /// <summary>The most cells a search along the rails looks at.</summary>
        private const int SearchLimit = 20000;

        /// <summary>The four compass directions.</summary>
        private static readonly Direction[] Sides =
            { Direction.North, Direction.East, Direction.South, Direction.West };

        /// <summary>
        /// Station ids in visiting order; an empty list leaves the train standing still, since it
        /// then has no station to go to.
        /// </summary>
        private readonly List<long> _schedule = new List<long>();
        /// <summary>
        /// The locomotive's cell comes first and the rearmost carriage's last; it never holds more
        /// than Cars + 1 cells.
        /// </summary>
        private readonly List<GridPos> _trail = new List<GridPos>();
        private int _target;
        /// <summary>
        /// Kept below 10000 between ticks, except while waiting at a signal, where it is parked at
        /// 9999 so the next tick tries the step again.
        /// </summary>
        private long _progress;
        private int _stopTicks;
        private int _idleTicks;

        /// <summary>What the carriages carry.</summary>
        public Inventory Cargo { get; } = new Inventory(Cars * StacksPerCar);

        internal TrainEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing)
            : base(id, definition, origin, facing)
        {
            // A new train occupies only its origin cell; the carriages follow as it moves, up to
            // Cars + 1 cells.
            _trail.Add(origin);
            Heading = facing;
        }

        /// <summary>The stations to serve, in order.</summary>
        public IReadOnlyList<long> Schedule => _schedule;

        /// <summary>Which of them it is going to.</summary>
        public int TargetIndex => _target;

        /// <summary>Where it has been, from the locomotive backwards.</summary>
        public IReadOnlyList<GridPos> Trail => _trail;

        /// <summary>Which way it is travelling.</summary>
        public Direction Heading { get; private set; }

        /// <summary>How far it has come, in ten-thousandths of a cell, towards the next one the locomotive steps to.</summary>
        public long Progress => _progress;

        /// <summary>True on a tick the train spends at its station.</summary>
        public bool IsAtStation { get; private set; }

        /// <summary>True on a tick when it has been trying to pull away and cannot.</summary>
        public bool IsWaiting { get; private set; }

        /// <summary>Whether any carriage of it is standing on this cell.</summary>
        public bool Occupies(GridPos cell) => _trail.Contains(cell);

        /// <summary>
        /// The train starts again from the first station, and the stop counters are cleared so an
        /// earlier stop cannot cut short the first one.
        /// </summary>
        internal void SetSchedule(IReadOnlyList<long> stationIds)
        {
            _schedule.Clear();
            _schedule.AddRange(stationIds);
            _target = 0;
            _stopTicks = 0;
            _idleTicks = 0;
        }

        internal override void Update(SimWorld world)
        {
            // These flags describe only the current tick, so they are cleared before anything else
            // happens.
            IsAtStation = false;
            IsWaiting = false;
            CrateEntity station = NextStation(world);
            if (station == null) return;

            // A train beside its station does not move; its progress is reset so it pulls away
            // from a standing start.
            if (IsBeside(station, _trail[0]))
            {
                IsAtStation = true;
                _progress = 0;
                Serve(station);
                return;
            }

            _progress += Speed;
            // One cell is 10000 ten-thousandths, so at a Speed of 833 it takes about 12 ticks to
            // cross a cell.
            const long cell = SimConstants.SubunitsPerTile;
            while (_progress >= cell)
            {
                GridPos? step = NextStep(world, station);
                // If the shortest way leads into the carriage just behind, the locomotive would
                // run into its own train; reversing the trail makes the rear the front.
                if (step != null && _trail.Count > 1 && step.Value == _trail[1])
                {
                    // The way on leads back along the train: turn it round.
                    _trail.Reverse();
                    step = NextStep(world, station);
                }
                if (step == null || !CanEnter(world, step.Value))
                {
                    // Held just short of a whole cell, so the train tries the step again on the
                    // next tick without building up extra progress while it waits.
                    _progress = cell - 1;
                    IsWaiting = true;
                    return;
                }

                Heading = DirectionExtensions.FromStep(step.Value - _trail[0]);
                _trail.Insert(0, step.Value);
                // Dropping the rearmost cell keeps the train Cars + 1 cells long.
                if (_trail.Count > Cars + 1) _trail.RemoveAt(_trail.Count - 1);
                _progress -= cell;

                // Stops as soon as it comes alongside, so any progress left over is not carried
                // past the station.
                if (IsBeside(station, step.Value))
                {
                    _progress = 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Skips schedule entries whose entity is gone or is not a train station, trying each at
        /// most once; null when none of them is usable.
        /// </summary>
        private CrateEntity NextStation(SimWorld world)
        {
            for (int attempt = 0; attempt < _schedule.Count; attempt++)
            {
                // Wraps the index back into range, since it may have moved past the end or the
                // schedule may have shrunk.
                _target %= _schedule.Count;
                if (world.FindEntity(_schedule[_target]) is CrateEntity station && station.IsTrainStation)
                    return station;
                _target++;
            }
            return null;
        }

        private void Serve(CrateEntity station)
        {
            int moved = 0;
            // A loading station fills the carriages; any other station empties them.
            bool load = station.Definition.Kind == BuildingKind.LoadingStation;
            Inventory from = load ? station.Contents : Cargo;
            Inventory to = load ? Cargo : station.Contents;
            ItemType item = from.FirstType();
            if (item != ItemType.None)
            {
                // Moves up to TransferPerTick of a single item type; the amount taken from the
                // source is only what the destination actually accepted.
                moved = to.Add(item, Math.Min(TransferPerTick, from.CountOf(item)));
                from.Remove(item, moved);
            }

            _idleTicks = moved > 0 ? 0 : _idleTicks + 1;
            // Leaves after IdleTicksToLeave ticks with nothing moved, or after MaxStopTicks ticks
            // in all, whichever comes first.
            if (_idleTicks >= IdleTicksToLeave || ++_stopTicks >= MaxStopTicks)
            {
                _target = (_target + 1) % _schedule.Count;
                _stopTicks = 0;
                _idleTicks = 0;
            }
        }

        /// <summary>
        /// True when the cell lies next to the station without being one of the station's own
        /// cells.
        /// </summary>
        private static bool IsBeside(Entity station, GridPos cell)
        {
            foreach (Direction direction in Sides)
            {
                // The first covered neighbour decides, so a cell inside the station never counts
                // as beside it.
                if (station.Covers(cell.Step(direction)))
                    return !station.Covers(cell);
            }
            return false;
        }

        /// <summary>
        /// Breadth-first search over the rails; returns the first cell on a shortest route to a
        /// cell beside the station, or null if there is none within SearchLimit cells.
        /// </summary>
        private GridPos? NextStep(SimWorld world, CrateEntity station)
        {
            GridPos front = _trail[0];
            var came = new Dictionary<GridPos, GridPos> { [front] = front };
            var open = new List<GridPos> { front };
            for (int index = 0; index < open.Count && open.Count < SearchLimit; index++)
            {
                GridPos cell = open[index];
                if (cell != front && IsBeside(station, cell))
                {
                    while (came[cell] != front) cell = came[cell];
                    return cell;
                }
                foreach (Direction direction in Sides)
                {
                    GridPos next = cell.Step(direction);
                    if (came.ContainsKey(next) || !(world.EntityAt(next) is RailEntity)) continue;
                    came[next] = cell;
                    open.Add(next);
                }
            }
            return null;
        }

        private bool CanEnter(SimWorld world, GridPos cell)
        {
            // Never moves onto a cell that another train occupies.
            if (world.TrainAt(cell, this) != null) return false;
            if (!(world.EntityAt(cell) is RailEntity rail) || !rail.IsSignal) return true;

            // A signal lets the train on only while the track beyond it, up to the next signal,
            // holds no other train.
            var seen = new HashSet<GridPos> { cell, _trail[0] };
            var open = new List<GridPos>();
            foreach (Direction direction in Sides)
            {
                GridPos next = cell.Step(direction);
                if (seen.Contains(next) || !(world.EntityAt(next) is RailEntity)) continue;
                seen.Add(next);
                open.Add(next);
            }
            for (int index = 0; index < open.Count && open.Count < SearchLimit; index++)
            {
                GridPos ahead = open[index];
                if (world.TrainAt(ahead, this) != null) return false;
                // A further signal closes off this block; it is still checked for trains, but the
                // search does not go beyond it.
                if (world.EntityAt(ahead) is RailEntity furtherRail && furtherRail.IsSignal) continue;
                foreach (Direction direction in Sides)
                {
                    GridPos next = ahead.Step(direction);
                    if (seen.Contains(next) || !(world.EntityAt(next) is RailEntity)) continue;
                    seen.Add(next);
                    open.Add(next);
                }
            }
            return true;
        }

        internal override void Save(BinaryWriter writer)
        {
            // Load reads the same fields in the same order; any change here must be made there
            // too.
            writer.Write(_schedule.Count);
            foreach (long station in _schedule) writer.Write(station);
            writer.Write(_target);
            writer.Write(_trail.Count);
            foreach (GridPos cell in _trail) { writer.Write(cell.X); writer.Write(cell.Z); }
            writer.Write((byte)Heading);
            writer.Write(_progress);
            writer.Write(_stopTicks);
            writer.Write(_idleTicks);
            Cargo.Save(writer);
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            _schedule.Clear();
            int stations = reader.ReadInt32();
            for (int index = 0; index < stations; index++) _schedule.Add(reader.ReadInt64());
            _target = reader.ReadInt32();
            _trail.Clear();
            int links = reader.ReadInt32();
            for (int index = 0; index < links; index++) _trail.Add(new GridPos(reader.ReadInt32(), reader.ReadInt32()));
            // Masked so that any byte becomes one of the four directions.
            Heading = (Direction)(reader.ReadByte() & 3);
            _progress = reader.ReadInt64();
            _stopTicks = reader.ReadInt32();
            _idleTicks = reader.ReadInt32();
            Cargo.Load(reader);
        }
    }
}

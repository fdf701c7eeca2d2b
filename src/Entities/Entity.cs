/*
 * Base class for every placed building. It holds a fixed id, definition, origin cell and facing,
 * plus level, owner, power and logic state that internal code sets. Port helpers turn a port's
 * column and side into world cells through Footprint.LocalToWorld. Subclasses supply Update and,
 * when they keep state, override Save and Load.
 */
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities
{
    public abstract class Entity
    {
        protected Entity(long id, BuildingDefinition definition, GridPos origin, Direction facing)
        {
            Id = id;
            Definition = definition;
            Origin = origin;
            Facing = facing;
        }

        public long Id { get; }
        public BuildingDefinition Definition { get; }
        public GridPos Origin { get; }
        public Direction Facing { get; }
        public int Level { get; internal set; }
        public int OwnerId { get; internal set; }
        public int Size => Definition.Size;
        public bool IsOnPowerGrid { get; internal set; }
        public int PowerSatisfaction { get; internal set; } = 1000;
        public bool LogicEnabled { get; internal set; } = true;

        internal virtual int PowerDemandKw => 0;

        public bool Covers(GridPos cell)
        {
            return Footprint.Contains(Origin, Size, cell);
        }

        public GridPos PortCell(PortDefinition port)
        {
            // Front ports use row Size and back ports use row -1, one row outside each edge of the
            // footprint; for example, Size 3 gives local rows 3 and -1.
            int row = port.Side == PortSide.Front ? Size : -1;
            return Footprint.LocalToWorld(Origin, Size, Facing, port.Column, row);
        }

        public Direction PortDirection(PortDefinition port)
        {
            // True for front inputs and back outputs, which get the opposite of Facing; front
            // outputs and back inputs get Facing itself.
            bool outward = port.Side == PortSide.Front != (port.Flow == PortFlow.Output);
            return outward ? Facing.Opposite() : Facing;
        }

        public GridPos PortInsideCell(PortDefinition port)
        {
            // Unlike PortCell, rows Size-1 and 0 stay on the footprint's own edge rows.
            int row = port.Side == PortSide.Front ? Size - 1 : 0;
            return Footprint.LocalToWorld(Origin, Size, Facing, port.Column, row);
        }

        /// <summary>
        /// By default nothing is written, and Load reads nothing to match.
        /// </summary>
        internal virtual void Save(BinaryWriter writer)
        {
        }

        internal virtual void Load(BinaryReader reader, SimWorld world)
        {
        }

        internal abstract void Update(SimWorld simulation);
    }
}

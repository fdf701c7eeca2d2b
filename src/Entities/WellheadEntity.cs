using System;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation.Entities
{
    /// <summary>A wellhead standing over a resource node, drawing from it at a fixed rate.</summary>
    public sealed class WellheadEntity : Entity
    {
        /// <summary>
        /// The depot is fixed when the wellhead is built and cannot change afterwards.
        /// </summary>
        internal WellheadEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, Depot depot)
            : base(id, definition, origin, facing)
        {
            Depot = depot;
        }

        /// <summary>The node under it.</summary>
        public Depot Depot { get; }

        /// <summary>What it is willing to draw: a thirtieth of the node's output per minute, and at least one.</summary>
        public int Capacity => Math.Max(1, Depot.ItemsPerMinute / 30);

        /// <summary>How much it is drawing.</summary>
        public int Feeding { get; internal set; }

        /// <summary>Its rated power while it is drawing, and nothing while it is not.</summary>
        internal override int PowerDemandKw => Feeding > 0 ? Definition.PowerUseKw : 0;

        /// <summary>Drawing, or the reason it is not.</summary>
        public MachineStatus GetStatus(SimWorld world, out StatusReason reason)
        {
            // Reports no power only when the world requires power; a grid that supplies none
            // counts the same as having no grid at all.
            if (world.MachinesNeedPower && (!IsOnPowerGrid || PowerSatisfaction == 0))
            {
                reason = StatusReason.NoPower;
                return MachineStatus.Error;
            }
            reason = Feeding > 0 ? StatusReason.None : StatusReason.NotConnected;
            return Feeding > 0 ? MachineStatus.Working : MachineStatus.Idle;
        }

        internal override void Update(SimWorld simulation) { }
    }
}

namespace FenraTix.Simulation.Entities
{
    /// <summary>A pump that supplies water to a boiler.</summary>
    public sealed class WellPumpEntity : Entity
    {
        /// <summary>Litres of water it pumps a second.</summary>
        public const int LitresPerSecond = 30;
        /// <summary>
        /// Has no behaviour of its own; the boiler it feeds is assigned from outside.
        /// </summary>
        internal WellPumpEntity(long id, FenraTix.Simulation.Buildings.BuildingDefinition definition, FenraTix.Simulation.Grid.GridPos origin, FenraTix.Simulation.Grid.Direction facing) : base(id, definition, origin, facing) { }

        /// <summary>The boiler it supplies, if any.</summary>
        public StokerBoilerEntity Boiler { get; internal set; }

        /// <summary>A boiler to supply, or the reason it has none.</summary>
        public MachineStatus GetStatus(out StatusReason reason)
        {
            // Its status depends only on whether it has a boiler; it never reports a power error.
            reason = Boiler != null ? StatusReason.None : StatusReason.NotConnected;
            return Boiler != null ? MachineStatus.Working : MachineStatus.Idle;
        }

        internal override void Update(SimWorld simulation) { }
    }
}

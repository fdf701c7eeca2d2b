/*
 * Turns unlimited materials on or off for one target player. It takes effect only when issued as
 * SystemPlayerId (0), and target ids of 0 or below are ignored.
 */
namespace FenraTix.Simulation.Commands
{
    public sealed class SetUnlimitedMaterialsCommand : SimCommand
    {
        public SetUnlimitedMaterialsCommand(
            int playerId,
            int targetPlayerId,
            bool on) : base(playerId)
        {
            TargetPlayerId = targetPlayerId;
            On = on;
        }

        public int TargetPlayerId { get; }
        public bool On { get; }

        internal override void Execute(SimWorld simulation)
        {
            if (PlayerId != SystemPlayerId || TargetPlayerId <= 0) return;
            simulation.SetUnlimitedMaterials(TargetPlayerId, On);
        }
    }
}

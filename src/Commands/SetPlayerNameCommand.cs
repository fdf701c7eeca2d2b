namespace FenraTix.Simulation.Commands
{
    /// <summary>
    /// Lets a client choose the public multiplayer nickname it controls.
    /// The name is only metadata; faction-owned networks and buildings remain
    /// keyed by the stable player id.
    /// </summary>
    public sealed class SetPlayerNameCommand : SimCommand
    {
        public const int MaxNameLength = 24;

        public SetPlayerNameCommand(int playerId, int targetPlayerId, string name) : base(playerId)
        {
            TargetPlayerId = targetPlayerId;
            Name = name ?? "";
        }

        public int TargetPlayerId { get; }
        public string Name { get; }

        internal override void Execute(SimWorld simulation)
        {
            // Only the simulation's own player may rename, and only real players with ids above
            // zero, so a client cannot rename itself or anyone else by sending this directly.
            if (PlayerId != SystemPlayerId || TargetPlayerId <= 0) return;
            string trimmed = Name.Trim();
            // A blank or whitespace-only name is ignored, so the old name stays instead of being
            // cleared.
            if (trimmed.Length == 0) return;
            // Trimming happens first, then the cut, so a 30-character name keeps its first 24
            // characters once the outer spaces are gone.
            string limited = trimmed.Length > MaxNameLength
                ? trimmed.Substring(0, MaxNameLength)
                : trimmed;
            simulation.SetPlayerName(TargetPlayerId, limited);
        }
    }
}

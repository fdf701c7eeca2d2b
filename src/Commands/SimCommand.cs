namespace FenraTix.Simulation.Commands
{
    /// <summary>
    /// One player's request for the simulation to change the world. A command is a
    /// small, inert value describing the intent — "place a drill here", "start a
    /// mission", "open the gate" — and nothing else.
    ///
    /// <para><b>Why not just call simulation.Whatever(...) from the UI.</b> A local
    /// game does exactly that and it works. But multiplayer means the
    /// simulation runs on an authority machine, and the only way a remote player can
    /// affect it is to describe what they want. A command is that description: it can
    /// be sent, stored, replayed, logged, and validated — none of which possible for
    /// "I clicked at (12, 7)".</para>
    ///
    /// <para>Keeping the data shapes of simulation in this namespace also keeps the
    /// transport layer out of the simulation, which matters if we ever retarget.</para>
    /// </summary>
    public abstract class SimCommand
    {
        /// <summary>The player id the simulation itself uses for the commands it issues.</summary>
        public const int SystemPlayerId = 0;

        /// <summary>
        /// Only records the issuer; no validation happens at construction time.
        /// </summary>
        protected SimCommand(int playerId)
        {
            PlayerId = playerId;
        }

        /// <summary>
        /// Which player issued this. Validation checks faction, resources, build
        /// level and ownership — never trusts the client. Commands issued by the
        /// simulation itself (failure responses, set-piece events) use player 0.
        /// </summary>
        public int PlayerId { get; }

        /// <summary>
        /// Applies this command to the world. Each command carries its own dispatch,
        /// so the network layer can run any command without reflection or a switch
        /// on its type.
        /// </summary>
        internal abstract void Execute(SimWorld simulation);
    }
}

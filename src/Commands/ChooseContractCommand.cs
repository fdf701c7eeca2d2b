namespace FenraTix.Simulation.Commands
{
    /// <summary>Take one of the contracts that are currently on offer, by its index among the offers.</summary>
    public sealed class ChooseContractCommand : SimCommand
    {
        /// <summary>
        /// Only the low byte of Offer is encoded, so only offers 0 to 255 survive being written and
        /// read back.
        /// </summary>
        public ChooseContractCommand(int playerId, int offer) : base(playerId) => Offer = offer;

        public int Offer { get; }

        internal override void Execute(SimWorld simulation) => simulation.ChooseContract(Offer);
    }
}

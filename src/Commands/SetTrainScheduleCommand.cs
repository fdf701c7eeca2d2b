/*
 * Replaces a train's schedule with an ordered list of station ids, handed as-is to
 * SimWorld.SetTrainSchedule. The command keeps the caller's list reference rather than a copy.
 */
using System.Collections.Generic;

namespace FenraTix.Simulation.Commands
{
    public sealed class SetTrainScheduleCommand : SimCommand
    {
        public SetTrainScheduleCommand(
            int playerId,
            long trainId,
            IReadOnlyList<long> stationIds) : base(playerId)
        {
            TrainId = trainId;
            StationIds = stationIds;
        }

        public long TrainId { get; }
        public IReadOnlyList<long> StationIds { get; }

        internal override void Execute(SimWorld simulation)
        {
            simulation.SetTrainSchedule(TrainId, StationIds);
        }
    }
}

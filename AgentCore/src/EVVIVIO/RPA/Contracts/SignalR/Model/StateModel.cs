using EVVIVIO.RPA.Contracts.SignalR.Constant;

namespace EVVIVIO.RPA.Contracts.SignalR.Model
{
    /// <summary>
    /// The agent's answer to GetState: whether a robot runs, and the task it runs.
    /// </summary>
    public class StateModel
    {
        public StateModel(LifeState state, int? taskId)
        {
            State = state;
            TaskId = taskId;
        }

        public LifeState State { get; }

        public int? TaskId { get; }
    }
}

/*
 * Whether the agent is idle or running a robot, reported through StateModel.
 */
namespace EVVIVIO.RPA.Contracts.SignalR.Constant
{
    public enum LifeState
    {
        Idle,
        Working
    }
}

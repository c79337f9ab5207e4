/*
 * Exposes the state of the link to the Master, which VerifyConnection checks before calls.
 */
using BR.Master.Enum;

namespace BR.Master
{
    public interface IMasterStatus
    {
        ConnectionStatus Status { get; }
    }
}

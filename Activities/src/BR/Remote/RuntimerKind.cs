/*
 * Lists the two kinds of runtimer: Local and CitrixRuntimer.
 */
namespace BR.Remote;

public enum RuntimerKind
{
    Local,
    CitrixRuntimer,
}

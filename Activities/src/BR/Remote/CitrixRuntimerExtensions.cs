/*
 * Gives any ICitrixRuntimerActivity a new CitrixRuntimer on each call.
 */
namespace BR.Remote;

public static class CitrixRuntimerExtensions
{
    public static IRemoteRuntimer GetCitrixRuntimer(this ICitrixRuntimerActivity activity)
    {
        return new CitrixRuntimer();
    }
}

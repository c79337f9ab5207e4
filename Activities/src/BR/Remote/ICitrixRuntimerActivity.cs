namespace BR.Remote;

/// <summary>
/// An activity that can run through the Citrix runtimer.
/// </summary>
public interface ICitrixRuntimerActivity
{
}

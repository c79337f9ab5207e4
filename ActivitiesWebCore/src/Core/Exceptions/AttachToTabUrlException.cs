namespace Core.Exceptions;

/// <summary>
/// No open tab has the address to attach to.
/// </summary>
public sealed class AttachToTabUrlException : Exception
{
    public AttachToTabUrlException() : base("No open tab has the given address.") { }
}

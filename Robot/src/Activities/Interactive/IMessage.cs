namespace Activities.Interactive;

/// <summary>
/// Shows the window of the interactive activity T to the user.
/// </summary>
public interface IMessage<T>
{
}

using Activities.Interactive;

namespace Interactive.WPF;

/// <summary>
/// The WPF window for Activities.Interactive.MessageBox. WPF does not run here, and nothing in the Robot
/// asks for the window, so it has no members.
/// </summary>
public class MessageBox : IMessage<Activities.Interactive.MessageBox>
{
}

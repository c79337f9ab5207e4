/*
 * An empty type, which Interactive.WPF.MessageBox names as the T of its IMessage.
 */
namespace Activities.Interactive;

public class MessageBox
{
}

/*
 * An empty type, which Interactive.WPF.InputBox names as the T of its IMessage.
 */
namespace Activities.Interactive;

public class InputBox
{
}

namespace Desktop.Core.Keyboard;

/// <summary>
/// Presses keys in the focused window.
/// </summary>
public interface IKeyboardEmulator
{
    void SendKey(EmulatedKeyCode key);
}

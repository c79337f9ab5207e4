namespace Desktop.Core.Keyboard;

/// <summary>
/// The keyboard of the desktop.
/// </summary>
public class KeyboardEmulator : IKeyboardEmulator
{
    public void SendKey(EmulatedKeyCode key)
    {
        SapGui.Desktop.PressKey(key.ToString());
    }
}

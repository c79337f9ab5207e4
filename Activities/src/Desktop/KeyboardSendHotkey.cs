using BR.Core;
using Desktop.Core.Keyboard;
using Splat;

namespace Activities.Desktop;

/// <summary>
/// Presses the key in the focused window.
/// </summary>
public class KeyboardSendHotkey : Activity
{
    public EmulatedKeyCode Key { get; set; }

    public override void Execute(int? optionID)
    {
        Locator.Current.GetService<IKeyboardEmulator>().SendKey(Key);
    }
}

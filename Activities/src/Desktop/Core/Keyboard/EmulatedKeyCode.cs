/*
 * Keys the emulator can press; KeyboardEmulator sends each by name.
 */
namespace Desktop.Core.Keyboard;

public enum EmulatedKeyCode
{
    ENTER,
}

// Stand-in for the desktop's UI Automation tree: a window or a control, with its place on the
// screen.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SapGui;

public class DesktopElement
{
    public string ControlType { get; init; }

    public string Name { get; init; }

    public string ClassName { get; init; } = string.Empty;

    public bool IsDialog { get; init; }

    public Rectangle Bounds { get; init; }

    public List<DesktopElement> Children { get; } = new();

    /// <summary>
    /// What a left click on the element does to the state.
    /// </summary>
    internal Action<State> Clicked { get; init; }
}

using System;

namespace Activities.Desktop.Core;

/// <summary>
/// An element that an activity found on the desktop or in SAP GUI.
/// </summary>
public abstract class UIElement : IDisposable
{
    public abstract string Name { get; }

    public virtual void Dispose()
    {
    }
}

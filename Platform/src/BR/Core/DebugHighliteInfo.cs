namespace BR.Core;

/// <summary>
/// Whether a debug run highlights the element that a step works on, and for how long.
/// </summary>
public class DebugHighliteInfo
{
    public bool EnableHighliteOnDebug { get; set; }

    public int HighlitingMilleconds { get; set; }
}

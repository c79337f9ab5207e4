using System.Threading.Tasks;
using Activities.Desktop.Core;
using BR.Core;

namespace Activities.SAP;

/// <summary>
/// The base of the SAP activities that work on an element of SAP GUI, found by XPath such as
/// /SapGuiElement[@Id = '/app/con[0]/ses[0]/wnd[0]/sbar'].
/// </summary>
public abstract class BaseSapActivity : Activity
{
    public string XPath { get; set; }

    /// <summary>
    /// Highlights the element in a debug run. The Robot runs scripts only in run mode, so the step
    /// goes straight on.
    /// </summary>
    protected Task HighliteOnDebugAsync(UIElement element)
    {
        return Task.CompletedTask;
    }
}

// Stand-in for Excel's interop API: a new Excel instance. No engine that runs macros is here, so
// Run refuses every macro, as Excel does when a macro cannot be run.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

public class ApplicationClass : Application
{
    public ApplicationClass()
    {
        Workbooks = new Workbooks(this);
    }

    public Application Application => this;

    public Workbook ActiveWorkbook => Workbooks.Active;

    public Workbooks Workbooks { get; }

    public Window ActiveWindow => new(this);

    public bool Visible { get; set; }

    public bool DisplayAlerts { get; set; } = true;

    public object Run(object Macro, params object[] Args)
    {
        var name = Macro.ToString();
        if (ActiveWorkbook == null || !ActiveWorkbook.VBProject.Declares(name[(name.LastIndexOfAny(['!', '.']) + 1)..]))
        {
            throw new COMException($"Cannot run the macro '{name}': it is not in this workbook.");
        }
        throw new COMException($"Cannot run the macro '{name}': macros are disabled, as no engine that runs them is present.");
    }

    /// <summary>
    /// Ends the instance: its workbooks are closed without being saved.
    /// </summary>
    public void Quit() => Workbooks.CloseAll();
}

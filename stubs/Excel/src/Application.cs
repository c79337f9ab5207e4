// Stand-in for Excel's interop API: the Excel application, holding the open workbooks.
namespace Microsoft.Office.Interop.Excel;

public interface Application
{
    Application Application { get; }

    Workbook ActiveWorkbook { get; }

    Workbooks Workbooks { get; }

    Window ActiveWindow { get; }

    bool Visible { get; set; }

    bool DisplayAlerts { get; set; }

    object Run(object Macro, params object[] Args);

    void Quit();
}

// Stand-in for Excel's interop API: the window of the active workbook.
using System.Linq;

namespace Microsoft.Office.Interop.Excel;

public class Window
{
    private readonly Application _application;

    internal Window(Application application)
    {
        _application = application;
    }

    /// <summary>
    /// The selected cells of the active sheet, or its first cell when nothing was selected.
    /// </summary>
    public Range RangeSelection
    {
        get
        {
            var sheet = _application.ActiveWorkbook.ActiveSheet;
            var selected = sheet.XL.SelectedRanges.FirstOrDefault();
            return selected == null ? sheet.Cell(1, 1) : new Range(sheet, selected);
        }
    }
}

// Stand-in for Excel's interop API: the filter of a sheet.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class AutoFilter
{
    private readonly IXLAutoFilter _filter;

    internal AutoFilter(IXLAutoFilter filter)
    {
        _filter = filter;
    }

    /// <summary>
    /// Takes the criteria away and shows every row; the filter stays on.
    /// </summary>
    public void ShowAllData()
    {
        _filter.Clear();
        _filter.Range.Worksheet.Rows(_filter.Range.FirstRow().RowNumber(), _filter.Range.LastRow().RowNumber()).Unhide();
    }

    public void ApplyFilter() => _filter.Reapply();
}

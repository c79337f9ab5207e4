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
    /// Shows every row of the filter; its criteria stay for ApplyFilter.
    /// </summary>
    public void ShowAllData()
    {
        _filter.Range.Worksheet.Rows(_filter.Range.FirstRow().RowNumber(), _filter.Range.LastRow().RowNumber()).Unhide();
    }

    public void ApplyFilter() => _filter.Reapply();
}

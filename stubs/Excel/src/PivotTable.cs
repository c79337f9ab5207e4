// Stand-in for Excel's interop API: a pivot table, kept in the file as ClosedXML writes it.
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class PivotTable
{
    private readonly IXLPivotTable _table;

    internal PivotTable(IXLPivotTable table)
    {
        _table = table;
    }

    /// <summary>
    /// A field of the source data by its header; a range stands for the header in its cell.
    /// </summary>
    public object PivotFields(object Index)
    {
        var name = Index is Range range ? range.Value2?.ToString() : Index.ToString();
        return _table.PivotCache.FieldNames.Contains(name)
            ? new PivotField(_table, name)
            : throw new COMException($"The pivot table has no field '{name}'.");
    }
}

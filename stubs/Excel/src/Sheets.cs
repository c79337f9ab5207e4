// Stand-in for Excel's interop API: the sheets of a workbook, by 1-based position or by name.
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

public class Sheets : IEnumerable
{
    private readonly Workbook _workbook;

    internal Sheets(Workbook workbook)
    {
        _workbook = workbook;
    }

    public int Count => _workbook.XL.Worksheets.Count;

    [System.Runtime.CompilerServices.IndexerName("Sheet")]
    public object this[object Index] => get_Item(Index);

    public object get_Item(object Index)
    {
        var sheet = Index is string name
            ? _workbook.XL.Worksheets.FirstOrDefault(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase))
            : _workbook.XL.Worksheets.FirstOrDefault(s => s.Position == System.Convert.ToInt32(Index));
        return sheet != null ? new Worksheet(_workbook, sheet) : throw new COMException($"There is no sheet '{Index}'.");
    }

    /// <summary>
    /// Adds a sheet named "SheetN" before or after the given sheet, or else before the active one,
    /// and activates it.
    /// </summary>
    public object Add(object Before = null, object After = null, object Count = null, object Type = null)
    {
        var number = this.Count + 1;
        while (_workbook.XL.TryGetWorksheet("Sheet" + number, out _))
        {
            number++;
        }
        var sheet = new Worksheet(_workbook, _workbook.XL.AddWorksheet("Sheet" + number,
            Before is Worksheet before ? before.XL.Position
            : After is Worksheet after ? after.XL.Position + 1
            : _workbook.ActiveSheet.XL.Position));
        sheet.Activate();
        return sheet;
    }

    public IEnumerator GetEnumerator() =>
        _workbook.XL.Worksheets.OrderBy(s => s.Position).Select(s => new Worksheet(_workbook, s)).GetEnumerator();
}

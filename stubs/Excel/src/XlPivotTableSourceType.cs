// Stand-in for Excel's interop API: where a pivot table takes its data from.
namespace Microsoft.Office.Interop.Excel;

public enum XlPivotTableSourceType
{
    xlDatabase
}

// Stand-in for Excel's interop API: the order of a pivot table's page fields.
namespace Microsoft.Office.Interop.Excel;

public enum XlOrder
{
    xlDownThenOver
}

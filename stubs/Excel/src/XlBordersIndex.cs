// Stand-in for Excel's interop API: an edge of a range.
namespace Microsoft.Office.Interop.Excel;

public enum XlBordersIndex
{
    xlEdgeLeft,
    xlEdgeTop,
    xlEdgeBottom,
    xlEdgeRight
}

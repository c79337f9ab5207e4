// Stand-in for Excel's interop API: whether Find matches a part of the cell.
namespace Microsoft.Office.Interop.Excel;

public enum XlLookAt
{
    xlPart
}

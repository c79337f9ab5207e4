// Stand-in for Excel's interop API: the vertical alignment of a cell.
namespace Microsoft.Office.Interop.Excel;

public enum XlVAlign
{
    xlVAlignTop,
    xlVAlignCenter,
    xlVAlignBottom,
    xlVAlignJustify,
    xlVAlignDistributed
}

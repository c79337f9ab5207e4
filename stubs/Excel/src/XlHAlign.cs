// Stand-in for Excel's interop API: the horizontal alignment of a cell.
namespace Microsoft.Office.Interop.Excel;

public enum XlHAlign
{
    xlHAlignGeneral,
    xlHAlignLeft,
    xlHAlignCenter,
    xlHAlignRight,
    xlHAlignFill,
    xlHAlignJustify,
    xlHAlignCenterAcrossSelection,
    xlHAlignDistributed
}

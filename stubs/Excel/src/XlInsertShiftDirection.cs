// Stand-in for Excel's interop API: the way Insert moves the cells.
namespace Microsoft.Office.Interop.Excel;

public enum XlInsertShiftDirection
{
    xlShiftDown,
    xlShiftToRight
}

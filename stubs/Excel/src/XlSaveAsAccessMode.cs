// Stand-in for Excel's interop API: the access mode of a saved workbook.
namespace Microsoft.Office.Interop.Excel;

public enum XlSaveAsAccessMode
{
    xlNoChange
}

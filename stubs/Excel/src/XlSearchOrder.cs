// Stand-in for Excel's interop API: the order in which Find visits cells.
namespace Microsoft.Office.Interop.Excel;

public enum XlSearchOrder
{
    xlByRows,
    xlByColumns
}

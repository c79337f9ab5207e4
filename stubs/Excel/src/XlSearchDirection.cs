// Stand-in for Excel's interop API: the direction in which Find moves.
namespace Microsoft.Office.Interop.Excel;

public enum XlSearchDirection
{
    xlNext,
    xlPrevious
}

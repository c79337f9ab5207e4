// Stand-in for Excel's interop API: whether a range's first row is a header.
namespace Microsoft.Office.Interop.Excel;

public enum XlYesNoGuess
{
    xlNo
}

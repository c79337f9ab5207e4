// Stand-in for Excel's interop API: where inserted cells take their format from.
namespace Microsoft.Office.Interop.Excel;

public enum XlInsertFormatOrigin
{
    xlFormatFromRightOrBelow
}

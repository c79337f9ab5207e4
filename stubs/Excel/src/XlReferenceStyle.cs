// Stand-in for Excel's interop API: the style of an address.
namespace Microsoft.Office.Interop.Excel;

public enum XlReferenceStyle
{
    xlA1
}

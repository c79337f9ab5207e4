// Stand-in for Excel's interop API: what Find compares.
namespace Microsoft.Office.Interop.Excel;

public enum XlFindLookIn
{
    xlValues
}

// Stand-in for Excel's interop API: the area of a pivot table that a field is in.
namespace Microsoft.Office.Interop.Excel;

public enum XlPivotFieldOrientation
{
    xlRowField,
    xlColumnField,
    xlDataField
}

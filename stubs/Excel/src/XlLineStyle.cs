// Stand-in for Excel's interop API: the line of a border.
namespace Microsoft.Office.Interop.Excel;

public enum XlLineStyle
{
    xlLineStyleNone,
    xlContinuous,
    xlDash,
    xlDashDot,
    xlDashDotDot,
    xlDot,
    xlDouble,
    xlSlantDashDot
}

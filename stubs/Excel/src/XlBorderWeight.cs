// Stand-in for Excel's interop API: the thickness of a border, thinnest first.
namespace Microsoft.Office.Interop.Excel;

public enum XlBorderWeight
{
    xlHairline,
    xlThin,
    xlMedium,
    xlThick
}

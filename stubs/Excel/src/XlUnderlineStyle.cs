// Stand-in for Excel's interop API: the underline of a font.
namespace Microsoft.Office.Interop.Excel;

public enum XlUnderlineStyle
{
    xlUnderlineStyleNone,
    xlUnderlineStyleSingle,
    xlUnderlineStyleDouble,
    xlUnderlineStyleSingleAccounting,
    xlUnderlineStyleDoubleAccounting
}

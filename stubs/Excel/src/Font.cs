// Stand-in for Excel's interop API: the font of a range. Reads the top-left cell, sets every cell.
using System;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class Font
{
    private readonly Range _range;

    internal Font(Range range)
    {
        _range = range;
    }

    private IXLFont Read => _range.Sheet.XL.Cell(_range.Top, _range.Left).Style.Font;

    private IXLFont Write => _range.XL.Style.Font;

    /// <summary>
    /// An OLE color (red in the low byte); a System.Drawing.Color is taken as well.
    /// </summary>
    public object Color
    {
        get => _range.ToOle(Read.FontColor);
        set => Write.FontColor = Interior.ToColor(value);
    }

    public object Size
    {
        get => Read.FontSize;
        set => Write.FontSize = Convert.ToDouble(value);
    }

    public object Name
    {
        get => Read.FontName;
        set => Write.FontName = (string)value;
    }

    public object Bold
    {
        get => Read.Bold;
        set => Write.Bold = (bool)value;
    }

    public object Italic
    {
        get => Read.Italic;
        set => Write.Italic = (bool)value;
    }

    public object Strikethrough
    {
        get => Read.Strikethrough;
        set => Write.Strikethrough = (bool)value;
    }

    public object Underline
    {
        get => Enum.Parse<XlUnderlineStyle>("xlUnderlineStyle" + Read.Underline);
        set => Write.Underline = Enum.Parse<XLFontUnderlineValues>(value.ToString()!["xlUnderlineStyle".Length..]);
    }
}

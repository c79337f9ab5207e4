// Stand-in for Excel's interop API: the fill of a range. A range with no fill reads as white.
using System;
using System.Drawing;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class Interior
{
    private const int NoColor = -4142;
    private readonly Range _range;

    internal Interior(Range range)
    {
        _range = range;
    }

    public object Color
    {
        get
        {
            var fill = _range.Sheet.XL.Cell(_range.Top, _range.Left).Style.Fill;
            return fill.PatternType == XLFillPatternValues.None ? ColorTranslator.ToOle(System.Drawing.Color.White) : _range.ToOle(fill.BackgroundColor);
        }
        set => _range.XL.Style.Fill.BackgroundColor = ToColor(value);
    }

    /// <summary>
    /// -4142 takes the fill away; other values pick a color of the workbook's palette.
    /// </summary>
    public object ColorIndex
    {
        set
        {
            if (Convert.ToInt32(value) == NoColor)
            {
                _range.XL.Style.Fill.PatternType = XLFillPatternValues.None;
            }
            else
            {
                _range.XL.Style.Fill.BackgroundColor = XLColor.FromIndex(Convert.ToInt32(value));
            }
        }
    }

    internal static XLColor ToColor(object value)
    {
        return XLColor.FromColor(value is System.Drawing.Color color
            ? color
            : ColorTranslator.FromOle(Convert.ToInt32(value) & 0xFFFFFF));
    }
}

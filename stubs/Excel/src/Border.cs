// Stand-in for Excel's interop API: one edge of a range. A file keeps a line and its weight as one
// border style, so both are read from it and a change of one keeps the other where it can.
using System;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class Border
{
    private static readonly (XLBorderStyleValues Style, XlLineStyle Line, XlBorderWeight Weight)[] Styles =
    [
        (XLBorderStyleValues.None, XlLineStyle.xlLineStyleNone, XlBorderWeight.xlThin),
        (XLBorderStyleValues.Hair, XlLineStyle.xlContinuous, XlBorderWeight.xlHairline),
        (XLBorderStyleValues.Thin, XlLineStyle.xlContinuous, XlBorderWeight.xlThin),
        (XLBorderStyleValues.Medium, XlLineStyle.xlContinuous, XlBorderWeight.xlMedium),
        (XLBorderStyleValues.Thick, XlLineStyle.xlContinuous, XlBorderWeight.xlThick),
        (XLBorderStyleValues.Dashed, XlLineStyle.xlDash, XlBorderWeight.xlThin),
        (XLBorderStyleValues.MediumDashed, XlLineStyle.xlDash, XlBorderWeight.xlMedium),
        (XLBorderStyleValues.DashDot, XlLineStyle.xlDashDot, XlBorderWeight.xlThin),
        (XLBorderStyleValues.MediumDashDot, XlLineStyle.xlDashDot, XlBorderWeight.xlMedium),
        (XLBorderStyleValues.DashDotDot, XlLineStyle.xlDashDotDot, XlBorderWeight.xlThin),
        (XLBorderStyleValues.MediumDashDotDot, XlLineStyle.xlDashDotDot, XlBorderWeight.xlMedium),
        (XLBorderStyleValues.Dotted, XlLineStyle.xlDot, XlBorderWeight.xlThin),
        (XLBorderStyleValues.Double, XlLineStyle.xlDouble, XlBorderWeight.xlThick),
        (XLBorderStyleValues.SlantDashDot, XlLineStyle.xlSlantDashDot, XlBorderWeight.xlMedium),
    ];

    private readonly Range _range;
    private readonly XlBordersIndex _index;

    internal Border(Range range, XlBordersIndex index)
    {
        _range = range;
        _index = index;
    }

    /// <summary>
    /// The cells along this edge: the first or last column or row of the range.
    /// </summary>
    private IXLBorder Edge => (_index switch
    {
        XlBordersIndex.xlEdgeLeft => _range.Sheet.XL.Range(_range.Top, _range.Left, _range.Bottom, _range.Left),
        XlBordersIndex.xlEdgeRight => _range.Sheet.XL.Range(_range.Top, _range.Right, _range.Bottom, _range.Right),
        XlBordersIndex.xlEdgeTop => _range.Sheet.XL.Range(_range.Top, _range.Left, _range.Top, _range.Right),
        _ => _range.Sheet.XL.Range(_range.Bottom, _range.Left, _range.Bottom, _range.Right)
    }).Style.Border;

    /// <summary>
    /// Reads take only the one cell where this edge starts, the bottom or right one for those
    /// edges. Any index other than left, right or top is treated as the bottom edge. Excel also has
    /// inside and diagonal borders.
    /// </summary>
    private IXLBorder Cell => _range.Sheet.XL.Cell(
        _index == XlBordersIndex.xlEdgeBottom ? _range.Bottom : _range.Top,
        _index == XlBordersIndex.xlEdgeRight ? _range.Right : _range.Left).Style.Border;

    private (XLBorderStyleValues Style, XlLineStyle Line, XlBorderWeight Weight) Current
    {
        get
        {
            var style = _index switch
            {
                XlBordersIndex.xlEdgeLeft => Cell.LeftBorder,
                XlBordersIndex.xlEdgeRight => Cell.RightBorder,
                XlBordersIndex.xlEdgeTop => Cell.TopBorder,
                _ => Cell.BottomBorder
            };
            return Styles.First(s => s.Style == style);
        }
    }

    private void Apply(XlLineStyle line, XlBorderWeight weight)
    {
        var style = Styles.Where(s => s.Line == line).OrderBy(s => Math.Abs(s.Weight - weight)).First().Style;
        var edge = Edge;
        switch (_index)
        {
            case XlBordersIndex.xlEdgeLeft: edge.LeftBorder = style; break;
            case XlBordersIndex.xlEdgeRight: edge.RightBorder = style; break;
            case XlBordersIndex.xlEdgeTop: edge.TopBorder = style; break;
            default: edge.BottomBorder = style; break;
        }
    }

    public object LineStyle
    {
        get => Current.Line;
        set => Apply((XlLineStyle)value, Current.Weight);
    }

    public object Weight
    {
        get => Current.Weight;
        set => Apply(Current.Line == XlLineStyle.xlLineStyleNone ? XlLineStyle.xlContinuous : Current.Line, (XlBorderWeight)value);
    }

    public object Color
    {
        get => _range.ToOle(_index switch
        {
            XlBordersIndex.xlEdgeLeft => Cell.LeftBorderColor,
            XlBordersIndex.xlEdgeRight => Cell.RightBorderColor,
            XlBordersIndex.xlEdgeTop => Cell.TopBorderColor,
            _ => Cell.BottomBorderColor
        });
        set
        {
            var color = Interior.ToColor(value);
            var edge = Edge;
            switch (_index)
            {
                case XlBordersIndex.xlEdgeLeft: edge.LeftBorderColor = color; break;
                case XlBordersIndex.xlEdgeRight: edge.RightBorderColor = color; break;
                case XlBordersIndex.xlEdgeTop: edge.TopBorderColor = color; break;
                default: edge.BottomBorderColor = color; break;
            }
        }
    }
}

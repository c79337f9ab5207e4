using System.Drawing;
using ExcelCellProperties.Borders;
using XLEnums;

namespace ExcelCellProperties
{
    /// <summary>
    /// The style of a cell or range: number format, alignment, fill, font and borders. A null or
    /// LeaveUnchange value leaves that part as it is.
    /// </summary>
    public class CellProperties
    {
        public string NumberFormat { get; set; }

        public NumberFormat NumberFormatEnum { get; set; }

        public BoolWithUnchange ShrinkToFit { get; set; }

        public BoolWithUnchange IsLocked { get; set; }

        public BoolWithUnchange WrapText { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        public short? Indention { get; set; }

        public short? Rotation { get; set; }

        public Color? ForegroundColor { get; set; }

        public FontExcel FontExcel { get; set; }

        public CellBorders CellBorders { get; set; } = new CellBorders();

        public static bool ConvertToBool(BoolWithUnchange value)
        {
            return value == BoolWithUnchange.True;
        }

        public static BoolWithUnchange ConvertFromBool(bool value)
        {
            return value ? BoolWithUnchange.True : BoolWithUnchange.False;
        }
    }
}

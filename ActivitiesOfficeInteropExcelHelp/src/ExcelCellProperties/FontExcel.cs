using System.Drawing;
using XLEnums;

namespace ExcelCellProperties
{
    /// <summary>
    /// The font of a cell style. A null or LeaveUnchange value leaves that part as it is.
    /// </summary>
    public class FontExcel
    {
        public string FontName { get; set; }

        public double? FontHeight { get; set; }

        public Color? TextColor { get; set; }

        public BoolWithUnchange IsBold { get; set; }

        public BoolWithUnchange IsItalic { get; set; }

        public BoolWithUnchange IsStrikeout { get; set; }

        public FontUnderlineType Underline { get; set; }
    }
}

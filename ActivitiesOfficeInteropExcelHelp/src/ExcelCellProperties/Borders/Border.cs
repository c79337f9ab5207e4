using System.Drawing;

namespace ExcelCellProperties.Borders
{
    /// <summary>
    /// One edge of a cell border.
    /// </summary>
    public class Border
    {
        public BorderStyle BorderStyle { get; set; }

        public BorderWeight BorderWeight { get; set; }

        public Color? BorderColor { get; set; }
    }
}

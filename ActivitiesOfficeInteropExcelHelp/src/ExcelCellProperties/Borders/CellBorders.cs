namespace ExcelCellProperties.Borders
{
    /// <summary>
    /// The four edges of a cell border. A null edge is left as it is.
    /// </summary>
    public class CellBorders
    {
        public Border LeftBorder { get; set; }

        public Border RightBorder { get; set; }

        public Border TopBorder { get; set; }

        public Border BottomBorder { get; set; }
    }
}

namespace ExcelCellProperties.Borders
{
    /// <summary>
    /// The line of a cell border.
    /// </summary>
    public enum BorderStyle
    {
        LeaveUnchange,
        None,
        Continuous,
        Dash,
        Dot,
        Double,
        Thin,
        SlantedDot,
        SlantedDash
    }
}

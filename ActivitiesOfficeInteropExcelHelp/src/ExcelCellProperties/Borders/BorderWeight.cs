namespace ExcelCellProperties.Borders
{
    /// <summary>
    /// The thickness of a cell border.
    /// </summary>
    public enum BorderWeight
    {
        LeaveUnchange,
        Hairline,
        Thin,
        Medium,
        Thick
    }
}

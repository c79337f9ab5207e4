namespace ExcelCellProperties
{
    /// <summary>
    /// A number format by kind, used when no format string is given.
    /// </summary>
    public enum NumberFormat
    {
        LeaveUnchange,
        General,
        Number,
        DateTime,
        Time,
        Percentage,
        Fraction,
        Text
    }
}

namespace ExcelCellProperties
{
    /// <summary>
    /// A yes or no setting of a cell style, or none to leave it as it is.
    /// </summary>
    public enum BoolWithUnchange
    {
        LeaveUnchange,
        True,
        False
    }
}

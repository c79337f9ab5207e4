namespace XLEnums
{
    /// <summary>
    /// The underline of a cell's font.
    /// </summary>
    public enum FontUnderlineType
    {
        LeaveUnchange,
        None,
        Single,
        Double,
        SingleAccounting,
        DoubleAccounting
    }
}

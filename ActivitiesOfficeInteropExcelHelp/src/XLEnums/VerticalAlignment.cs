namespace XLEnums
{
    /// <summary>
    /// The vertical alignment of a cell's content.
    /// </summary>
    public enum VerticalAlignment
    {
        LeaveUnchange,
        VAlignTop,
        VAlignCenter,
        VAlignBottom,
        VAlignJustify,
        VAlignDistributed
    }
}

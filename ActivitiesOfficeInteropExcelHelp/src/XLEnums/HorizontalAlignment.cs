namespace XLEnums
{
    /// <summary>
    /// The horizontal alignment of a cell's content.
    /// </summary>
    public enum HorizontalAlignment
    {
        LeaveUnchange,
        General,
        Left,
        Center,
        Right,
        Fill,
        Justify,
        CenterSelection,
        Distributed
    }
}

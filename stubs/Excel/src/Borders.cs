// Stand-in for Excel's interop API: the borders of a range, by edge.
namespace Microsoft.Office.Interop.Excel;

public class Borders
{
    private readonly Range _range;

    internal Borders(Range range)
    {
        _range = range;
    }

    public Border this[XlBordersIndex Index] => new(_range, Index);
}

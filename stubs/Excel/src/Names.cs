// Stand-in for Excel's interop API: the defined names of a workbook and of its sheets, 1-based.
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class Names
{
    private readonly Workbook _workbook;

    internal Names(Workbook workbook)
    {
        _workbook = workbook;
    }

    private IEnumerable<IXLDefinedName> All => _workbook.XL.DefinedNames.Concat(_workbook.XL.Worksheets.SelectMany(s => s.DefinedNames));

    public int Count => All.Count();

    /// <summary>
    /// Only a number works as the index here. Excel's Names.Item also accepts a name as text, and
    /// this cast rejects that.
    /// </summary>
    public Name Item(object Index) => new DefinedName(_workbook, All.ElementAt((int)Index - 1));

    private sealed class DefinedName : Name
    {
        private readonly Workbook _workbook;
        private readonly IXLDefinedName _name;

        public DefinedName(Workbook workbook, IXLDefinedName name)
        {
            _workbook = workbook;
            _name = name;
        }

        public string Name => _name.Name;

        public Range RefersToRange
        {
            get
            {
                var range = _name.Ranges.First();
                return new Range(new Worksheet(_workbook, range.Worksheet), range);
            }
        }

        public void Delete() => _name.Delete();
    }
}

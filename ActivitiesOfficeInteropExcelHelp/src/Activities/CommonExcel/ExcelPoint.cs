using System.Text;

namespace Activities.CommonExcel
{
    /// <summary>
    /// A cell by its 1-based column and row. ToString gives its A1 address.
    /// </summary>
    public class ExcelPoint
    {
        public ExcelPoint(int column, int row)
        {
            Column = column;
            Row = row;
        }

        public int Column { get; }

        public int Row { get; }

        public override string ToString()
        {
            var letters = new StringBuilder();
            for (var column = Column; column > 0; column = (column - 1) / 26)
            {
                letters.Insert(0, (char)('A' + (column - 1) % 26));
            }
            return letters.ToString() + Row;
        }
    }
}

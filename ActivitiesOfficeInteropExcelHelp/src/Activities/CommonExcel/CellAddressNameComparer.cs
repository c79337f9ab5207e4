using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Activities.CommonExcel
{
    /// <summary>
    /// Orders A1 addresses as the cells are read: by row, then by column, so "B1" comes before
    /// "A2" and "Z1" before "AA1".
    /// </summary>
    public class CellAddressNameComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            var first = Regex.Match(x ?? "", "^([A-Z]*)(\\d*)$", RegexOptions.IgnoreCase);
            var second = Regex.Match(y ?? "", "^([A-Z]*)(\\d*)$", RegexOptions.IgnoreCase);
            var byRow = (first.Groups[2].Value.Length == 0 ? 0 : long.Parse(first.Groups[2].Value))
                .CompareTo(second.Groups[2].Value.Length == 0 ? 0 : long.Parse(second.Groups[2].Value));
            if (byRow != 0)
            {
                return byRow;
            }

            var byLength = first.Groups[1].Length.CompareTo(second.Groups[1].Length);
            return byLength != 0 ? byLength : string.Compare(first.Groups[1].Value, second.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
        }
    }
}

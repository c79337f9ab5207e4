// Stand-in for Excel's interop API: a rectangle of cells on a sheet, over ClosedXML. Like Excel's
// ranges, Rows and Columns count rows or columns, an index is taken from the top-left cell, and
// the style properties read the top-left cell and set every cell.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class Range : IEnumerable
{
    internal enum Unit { Cells, Rows, Columns }

    internal readonly Worksheet Sheet;
    internal readonly int Top, Left, Bottom, Right;
    private readonly Unit _unit;

    internal Range(Worksheet sheet, int top, int left, int bottom, int right, Unit unit = Unit.Cells)
    {
        if (top < 1 || left < 1 || bottom > XLHelper.MaxRowNumber || right > XLHelper.MaxColumnNumber)
        {
            throw new COMException("The range lies outside the sheet.");
        }
        (Sheet, Top, Left, Bottom, Right, _unit) = (sheet, top, left, bottom, right, unit);
    }

    internal Range(Worksheet sheet, IXLRangeBase range)
        : this(sheet, range.RangeAddress.FirstAddress.RowNumber, range.RangeAddress.FirstAddress.ColumnNumber,
            range.RangeAddress.LastAddress.RowNumber, range.RangeAddress.LastAddress.ColumnNumber)
    {
    }

    internal IXLRange XL => Sheet.XL.Range(Top, Left, Bottom, Right);

    private IXLCell First => Sheet.XL.Cell(Top, Left);

    private bool EntireRows => Left == 1 && Right == XLHelper.MaxColumnNumber;

    private bool EntireColumns => Top == 1 && Bottom == XLHelper.MaxRowNumber;

    public Application Application => Sheet.Application;

    public int Row => Top;

    public int Column => Left;

    public int Count => _unit switch
    {
        Unit.Rows => Bottom - Top + 1,
        Unit.Columns => Right - Left + 1,
        _ => (Bottom - Top + 1) * (Right - Left + 1)
    };

    public Range Cells => new(Sheet, Top, Left, Bottom, Right);

    public Range Rows => new(Sheet, Top, Left, Bottom, Right, Unit.Rows);

    public Range Columns => new(Sheet, Top, Left, Bottom, Right, Unit.Columns);

    public Range EntireColumn => new(Sheet, 1, Left, XLHelper.MaxRowNumber, Right);

    /// <summary>
    /// A cell counted from the top-left cell; with one index, a row of Rows or a column of Columns.
    /// </summary>
    public object this[object RowIndex, object ColumnIndex]
    {
        get
        {
            var index = Convert.ToInt32(RowIndex) - 1;
            // With one index on a plain range or one from Cells, this gives the whole row at that
            // offset. Excel counts cells left to right and then down, so for A1:C3 index 2 is B1
            // in Excel but A2:C2 here.
            if (ColumnIndex is null or System.Reflection.Missing)
            {
                return _unit == Unit.Columns
                    ? new Range(Sheet, Top, Left + index, Bottom, Left + index)
                    : new Range(Sheet, Top + index, Left, Top + index, Right);
            }
            var column = Left + Convert.ToInt32(ColumnIndex) - 1;
            return new Range(Sheet, Top + index, column, Top + index, column);
        }
        set => ((Range)this[RowIndex, ColumnIndex]).Value2 = value;
    }

    public Range get_Range(object Cell1, object Cell2 = null) => Sheet.get_Range(Cell1, Cell2);

    public object Value
    {
        get => Read(false);
        set => Write(value);
    }

    public object Value2
    {
        get => Read(true);
        set => Write(value);
    }

    public object Text => First.GetFormattedString();

    public object Formula => First.HasFormula
        ? "=" + First.FormulaA1
        : Convert.ToString(ValueOf(First, true), CultureInfo.InvariantCulture) ?? "";

    public object FormulaLocal
    {
        get => Formula;
        set => Write(value);
    }

    private object Read(bool value2)
    {
        if (Top == Bottom && Left == Right)
        {
            return ValueOf(First, value2);
        }
        var values = (object[,])Array.CreateInstance(typeof(object), [Bottom - Top + 1, Right - Left + 1], [1, 1]);
        for (var row = Top; row <= Bottom; row++)
        {
            for (var column = Left; column <= Right; column++)
            {
                values[row - Top + 1, column - Left + 1] = ValueOf(Sheet.XL.Cell(row, column), value2);
            }
        }
        return values;
    }

    private static object ValueOf(IXLCell cell, bool value2)
    {
        var value = cell.Value;
        return value.Type switch
        {
            XLDataType.Blank => null,
            XLDataType.Boolean => value.GetBoolean(),
            XLDataType.Number => value.GetNumber(),
            XLDataType.Text => value.GetText(),
            XLDataType.DateTime => value2 ? value.GetDateTime().ToOADate() : value.GetDateTime(),
            XLDataType.TimeSpan => value.GetTimeSpan().TotalDays,
            _ => value.ToString()
        };
    }

    /// <summary>
    /// A 2-D array fills the cells from the top-left one; any other value goes into every cell.
    /// </summary>
    private void Write(object value)
    {
        for (var row = Top; row <= Bottom; row++)
        {
            for (var column = Left; column <= Right; column++)
            {
                // A 2-D array smaller than the range leaves the cells past its edge unchanged,
                // where Excel fills them with #N/A. A 1-D array is not spread along the row as
                // Excel does; it is written into every cell as its text.
                if (value is not Array { Rank: 2 } array)
                {
                    Set(Sheet.XL.Cell(row, column), value);
                }
                else if (row - Top < array.GetLength(0) && column - Left < array.GetLength(1))
                {
                    Set(Sheet.XL.Cell(row, column), array.GetValue(array.GetLowerBound(0) + row - Top, array.GetLowerBound(1) + column - Left));
                }
            }
        }
    }

    /// <summary>
    /// Text is taken as if typed: "=..." is a formula and a number is a number, unless the cell
    /// is formatted as text. Objects of other types are written as their text.
    /// </summary>
    private void Set(IXLCell cell, object value)
    {
        if (Sheet.XL.IsProtected && cell.Style.Protection.Locked)
        {
            throw new COMException("The cell is on a protected sheet.");
        }
        var text = cell.Style.NumberFormat.Format == "@" || cell.Style.NumberFormat.NumberFormatId == 49;
        if (value is string formula && formula.StartsWith('=') && !text)
        {
            cell.FormulaA1 = formula;
            return;
        }
        cell.Value = value switch
        {
            null or DBNull or "" => Blank.Value,
            string number when !text && double.TryParse(number, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed) => parsed,
            string plain => plain,
            bool flag => flag,
            DateTime date => date,
            TimeSpan time => time,
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Searches the filled cells. "*" and "?" are wildcards and a part of the text matches. The
    /// search starts after the top-left cell and comes back to it last, as Excel's does.
    /// </summary>
    public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
        object SearchDirection = null, object MatchCase = null, object MatchByte = null, object SearchFormat = null)
    {
        // The After and LookAt arguments are ignored. The search always starts after the top-left
        // cell and a match on part of the text is enough, where Excel starts after the After cell
        // and, with xlWhole, needs the whole text to match.
        var pattern = new Regex(Regex.Escape(What.ToString()).Replace("\\*", ".*").Replace("\\?", "."),
            MatchCase is true ? RegexOptions.None : RegexOptions.IgnoreCase);
        var byColumns = SearchOrder is XlSearchOrder.xlByColumns;
        var cells = Sheet.XL.CellsUsed(XLCellsUsedOptions.Contents)
            .Where(c => c.Address.RowNumber >= Top && c.Address.RowNumber <= Bottom && c.Address.ColumnNumber >= Left && c.Address.ColumnNumber <= Right)
            .OrderBy(c => byColumns ? c.Address.ColumnNumber : c.Address.RowNumber)
            .ThenBy(c => byColumns ? c.Address.RowNumber : c.Address.ColumnNumber)
            .ToList();
        if (SearchDirection is XlSearchDirection.xlPrevious)
        {
            cells.Reverse();
        }
        else if (cells.Count > 0 && cells[0].Address.RowNumber == Top && cells[0].Address.ColumnNumber == Left)
        {
            cells.Add(cells[0]);
            cells.RemoveAt(0);
        }
        var found = cells.Select(c => Sheet.Cell(c.Address.RowNumber, c.Address.ColumnNumber))
            .FirstOrDefault(c => pattern.IsMatch((string)(LookIn is XlFindLookIn.xlValues ? c.Text : c.Formula)));
        return found;
    }

    /// <summary>
    /// Whole rows or columns are inserted before this one; other cells are moved right or down.
    /// </summary>
    public object Insert(object Shift = null, object CopyOrigin = null)
    {
        // Without a Shift, Excel picks the direction from the range's shape. Here, a range that is
        // not whole rows or whole columns always moves cells down.
        if (EntireRows)
        {
            Sheet.XL.Row(Top).InsertRowsAbove(Bottom - Top + 1);
        }
        else if (EntireColumns)
        {
            Sheet.XL.Column(Left).InsertColumnsBefore(Right - Left + 1);
        }
        else if (Shift is XlInsertShiftDirection.xlShiftToRight)
        {
            XL.InsertColumnsBefore(Right - Left + 1);
        }
        else
        {
            XL.InsertRowsAbove(Bottom - Top + 1);
        }
        return true;
    }

    /// <summary>
    /// Whole rows or columns are removed; other cells are removed and those below move up.
    /// </summary>
    public object Delete(object Shift = null)
    {
        // Shift is ignored: cells always move up. Excel moves them left for xlShiftToLeft and,
        // without a Shift, picks the direction from the range's shape.
        if (EntireRows)
        {
            Sheet.XL.Rows(Top, Bottom).Delete();
        }
        else if (EntireColumns)
        {
            Sheet.XL.Columns(Left, Right).Delete();
        }
        else
        {
            XL.Delete(XLShiftDeletedCells.ShiftCellsUp);
        }
        return true;
    }

    /// <summary>
    /// Removes, within the filled part of the range, each row whose cells in the given columns
    /// (1-based in the range) equal, ignoring case, those of a row above; the rows below move up.
    /// </summary>
    public void RemoveDuplicates(object Columns, XlYesNoGuess Header)
    {
        // Header is ignored, so the first row is compared like the others, and a later row with
        // the same keys is removed. Excel with xlYes leaves the header row out of the comparison.
        var used = Sheet.XL.RangeUsed();
        if (used == null)
        {
            return;
        }
        var bottom = Math.Min(Bottom, used.RangeAddress.LastAddress.RowNumber);
        var right = Math.Min(Right, used.RangeAddress.LastAddress.ColumnNumber);
        var keys = (Columns as object[] ?? [Columns]).Select(Convert.ToInt32).ToArray();
        if (keys.Any(k => k < 1 || k > Right - Left + 1))
        {
            throw new COMException("RemoveDuplicates was given a column outside the range.");
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var duplicates = Enumerable.Range(Top, Math.Max(0, bottom - Top + 1))
            .Where(row => !seen.Add(string.Join("\u0001", keys.Select(k => Sheet.XL.Cell(row, Left + k - 1).Value.ToString()))))
            .ToList();
        duplicates.Reverse();
        foreach (var row in duplicates)
        {
            Sheet.XL.Range(row, Left, row, Math.Max(Left, right)).Delete(XLShiftDeletedCells.ShiftCellsUp);
        }
    }

    public object Select()
    {
        if (Sheet.Workbook.ActiveSheet.XL != Sheet.XL || Sheet.Application.ActiveWorkbook != Sheet.Workbook)
        {
            throw new COMException("Select method of Range class failed: the sheet is not active.");
        }
        Sheet.XL.SelectedRanges.RemoveAll();
        Sheet.XL.SelectedRanges.Add(XL);
        return true;
    }

    /// <summary>
    /// Gives the range a workbook name, replacing a name that is already there.
    /// </summary>
    public object Name
    {
        set
        {
            var names = Sheet.Workbook.XL.DefinedNames;
            if (names.Contains((string)value))
            {
                names.Delete((string)value);
            }
            names.Add((string)value, XL);
        }
    }

    /// <summary>
    /// ReferenceStyle is ignored, so xlR1C1 still gives an A1-style address, unlike Excel.
    /// </summary>
    public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1)
    {
        string Cell(int row, int column) => (ColumnAbsolute is false ? "" : "$") + XLHelper.GetColumnLetterFromNumber(column)
            + (RowAbsolute is false ? "" : "$") + row;
        return Top == Bottom && Left == Right ? Cell(Top, Left) : Cell(Top, Left) + ":" + Cell(Bottom, Right);
    }

    public IEnumerator GetEnumerator()
    {
        for (var row = Top; row <= Bottom; row++)
        {
            for (var column = Left; column <= Right; column++)
            {
                yield return new Range(Sheet, row, column, row, column);
            }
        }
    }

    public object NumberFormat
    {
        get
        {
            var format = First.Style.NumberFormat;
            // A built-in format kept only by its id reads as that id in digits, where Excel gives
            // the format code.
            return format.Format.Length > 0 ? format.Format : format.NumberFormatId == 0 ? "General" : format.NumberFormatId.ToString(CultureInfo.InvariantCulture);
        }
        set => XL.Style.NumberFormat.Format = (string)value;
    }

    public object NumberFormatLocal => NumberFormat;

    public object ShrinkToFit
    {
        get => First.Style.Alignment.ShrinkToFit;
        set => XL.Style.Alignment.ShrinkToFit = (bool)value;
    }

    public object WrapText
    {
        get => First.Style.Alignment.WrapText;
        set => XL.Style.Alignment.WrapText = (bool)value;
    }

    public object Locked
    {
        get => First.Style.Protection.Locked;
        set => XL.Style.Protection.Locked = (bool)value;
    }

    public object IndentLevel
    {
        get => First.Style.Alignment.Indent;
        set => XL.Style.Alignment.Indent = Convert.ToInt32(value);
    }

    /// <summary>
    /// The text angle in degrees, -90 to 90; a file keeps a downward angle as 90 plus its size.
    /// </summary>
    public object Orientation
    {
        get
        {
            var angle = First.Style.Alignment.TextRotation;
            return angle > 90 ? 90 - angle : angle;
        }
        set
        {
            var angle = Convert.ToInt32(value);
            XL.Style.Alignment.TextRotation = angle < 0 ? 90 - angle : angle;
        }
    }

    public object HorizontalAlignment
    {
        get => First.Style.Alignment.Horizontal == XLAlignmentHorizontalValues.CenterContinuous
            ? XlHAlign.xlHAlignCenterAcrossSelection
            : Enum.Parse<XlHAlign>("xlHAlign" + First.Style.Alignment.Horizontal);
        set => XL.Style.Alignment.Horizontal = (XlHAlign)value == XlHAlign.xlHAlignCenterAcrossSelection
            ? XLAlignmentHorizontalValues.CenterContinuous
            : Enum.Parse<XLAlignmentHorizontalValues>(value.ToString()!["xlHAlign".Length..]);
    }

    public object VerticalAlignment
    {
        get => Enum.Parse<XlVAlign>("xlVAlign" + First.Style.Alignment.Vertical);
        set => XL.Style.Alignment.Vertical = Enum.Parse<XLAlignmentVerticalValues>(value.ToString()!["xlVAlign".Length..]);
    }

    public Font Font => new(this);

    public Interior Interior => new(this);

    public Borders Borders => new(this);

    internal int ToOle(XLColor color) => Sheet.Workbook.ToOle(color);
}

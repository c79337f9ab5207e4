// Stand-in for Excel's interop API: a worksheet of a workbook, over a ClosedXML worksheet.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class Worksheet
{
    internal readonly Workbook Workbook;
    internal readonly IXLWorksheet XL;

    internal Worksheet(Workbook workbook, IXLWorksheet sheet)
    {
        Workbook = workbook;
        XL = sheet;
    }

    public Application Application => Workbook.Application;

    public string Name
    {
        get => XL.Name;
        set => XL.Name = value;
    }

    public int Index => XL.Position;

    public void Activate() => Workbook.Activate(this);

    public AutoFilter AutoFilter => XL.AutoFilter.IsEnabled ? new AutoFilter(XL.AutoFilter) : null;

    public bool AutoFilterMode => XL.AutoFilter.IsEnabled;

    /// <summary>
    /// The cells from the first to the last one that holds a value or a format; A1 on an empty sheet.
    /// </summary>
    public Range UsedRange
    {
        get
        {
            var used = XL.RangeUsed(XLCellsUsedOptions.All);
            return used == null ? Cell(1, 1) : new Range(this, used);
        }
    }

    public Range Cells => new(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber);

    public Range Rows => Cells.Rows;

    public Range Columns => Cells.Columns;

    internal Range Cell(int row, int column) => new(this, row, column, row, column);

    /// <summary>
    /// The rectangle that holds both cells or ranges; an address such as "B2", "A1:C3", "C" or "5"
    /// (a whole column or row) stands for those cells.
    /// </summary>
    public Range get_Range(object Cell1, object Cell2 = null)
    {
        var first = Cell1 as Range ?? Parse((string)Cell1);
        var second = Cell2 is null or System.Reflection.Missing ? first : Cell2 as Range ?? Parse((string)Cell2);
        return new Range(this, Math.Min(first.Top, second.Top), Math.Min(first.Left, second.Left),
            Math.Max(first.Bottom, second.Bottom), Math.Max(first.Right, second.Right));
    }

    private Range Parse(string address)
    {
        var corners = address.Replace("$", "").Split(':').Select(part =>
        {
            var match = Regex.Match(part, "^([A-Za-z]{0,3})(\\d{0,7})$");
            if (part.Length == 0 || !match.Success)
            {
                throw new COMException($"'{address}' is not a range address.");
            }
            var column = match.Groups[1].Length == 0 ? -1 : XLHelper.GetColumnNumberFromLetter(match.Groups[1].Value);
            var row = match.Groups[2].Length == 0 ? -1 : int.Parse(match.Groups[2].Value);
            return new Range(this, row == -1 ? 1 : row, column == -1 ? 1 : column,
                row == -1 ? XLHelper.MaxRowNumber : row, column == -1 ? XLHelper.MaxColumnNumber : column);
        }).ToArray();
        return corners.Length > 2 ? throw new COMException($"'{address}' is not a range address.") : get_Range(corners[0], corners[^1]);
    }

    /// <summary>
    /// Protects the sheet with the password. Each Allow... argument that is true, and each of
    /// DrawingObjects and Scenarios that is false, lets users do that on the protected sheet.
    /// </summary>
    public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
        object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null,
        object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null,
        object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
        object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
    {
        var allowed = XLSheetProtectionElements.SelectEverything;
        foreach (var (flag, element) in new[]
        {
            (DrawingObjects is false, XLSheetProtectionElements.EditObjects),
            (Scenarios is false, XLSheetProtectionElements.EditScenarios),
            (AllowFormattingCells is true, XLSheetProtectionElements.FormatCells),
            (AllowFormattingColumns is true, XLSheetProtectionElements.FormatColumns),
            (AllowFormattingRows is true, XLSheetProtectionElements.FormatRows),
            (AllowInsertingColumns is true, XLSheetProtectionElements.InsertColumns),
            (AllowInsertingRows is true, XLSheetProtectionElements.InsertRows),
            (AllowInsertingHyperlinks is true, XLSheetProtectionElements.InsertHyperlinks),
            (AllowDeletingColumns is true, XLSheetProtectionElements.DeleteColumns),
            (AllowDeletingRows is true, XLSheetProtectionElements.DeleteRows),
            (AllowSorting is true, XLSheetProtectionElements.Sort),
            (AllowFiltering is true, XLSheetProtectionElements.AutoFilter),
            (AllowUsingPivotTables is true, XLSheetProtectionElements.PivotTables),
        })
        {
            allowed |= flag ? element : XLSheetProtectionElements.None;
        }
        if (XL.IsProtected)
        {
            Unprotect(Password);
        }
        // Contents and UserInterfaceOnly are ignored. Excel leaves cells unprotected when Contents
        // is false and lets macros change the sheet when UserInterfaceOnly is true.
        XL.Protect((string)Password, XLProtectionAlgorithm.DefaultProtectionAlgorithm, allowed);
    }

    public void Unprotect(object Password = null)
    {
        try
        {
            XL.Unprotect((string)Password);
        }
        catch (Exception exception) when (exception is not COMException)
        {
            throw new COMException("The password you gave is not the sheet's password.", exception);
        }
    }

    /// <summary>
    /// Moves the sheet before the given one.
    /// </summary>
    public void Move(object Before = null, object After = null)
    {
        // After is ignored, and without Before this throws. Excel moves the sheet after the given
        // sheet, or into a new workbook when neither is given. A Before sheet from another
        // workbook only sets the position here.
        var before = ((Worksheet)Before).XL.Position;
        XL.Position = XL.Position < before ? before - 1 : before;
    }

    /// <summary>
    /// Copies the sheet, with the name "Name (2)", before or after the given sheet, which may be
    /// in another workbook.
    /// </summary>
    public void Copy(object Before = null, object After = null)
    {
        // With neither Before nor After given, target is null and the loop below throws, where
        // Excel copies the sheet into a new workbook.
        var target = (Worksheet)(Before as Worksheet ?? After);
        var name = XL.Name;
        for (var n = 2; target.Workbook.XL.TryGetWorksheet(name, out _); n++)
        {
            name = $"{XL.Name[..Math.Min(XL.Name.Length, 26)]} ({n})";
        }
        var copy = XL.CopyTo(target.Workbook.XL, name);
        copy.Position = target.XL.Position + (Before is Worksheet ? 0 : 1);
        new Worksheet(target.Workbook, copy).Activate();
    }

    public void Delete()
    {
        if (Workbook.XL.Worksheets.Count == 1)
        {
            throw new COMException("A workbook must keep at least one sheet.");
        }
        // The sheet is deleted at once, without the confirmation Excel asks for unless
        // DisplayAlerts is off.
        XL.Delete();
    }

    public object PivotTables(object Index)
    {
        // Index is always taken as a name, so 1 looks for a table named "1", where Excel also
        // takes a position.
        return XL.PivotTables.Contains(Index.ToString())
            ? new PivotTable(XL.PivotTables.PivotTable(Index.ToString()))
            : throw new COMException($"There is no pivot table '{Index}' on this sheet.");
    }
}

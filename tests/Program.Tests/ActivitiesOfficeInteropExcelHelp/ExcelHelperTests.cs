/*
 * Tests ExcelHelper against workbooks opened in Excel through interop. Each test builds its input
 * file with ClosedXML in a temporary folder made for its test-class instance and opens it with
 * ExcelHelper.Creating, wrapped in SerializableApplication. The test then drives the helper and
 * checks results either through the helper's own readers or by saving from Excel and reopening the
 * file with ClosedXML. xUnit makes a new instance for each test, so every test gets its own
 * folder, and Dispose removes it. SaveAndReload reads the file by name, so it must be given the
 * same name as the workbook Excel has open.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Activities.CommonExcel;
using Activities.Office.InteropExcel;
using Activities.Office.InteropExcel.Enums;
using Activities.Office.InteropExcel.Helpers;
using ClosedXML.Excel;
using ExcelCellProperties;
using ExcelCellProperties.Borders;
using XLEnums;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Program.Tests.ActivitiesOfficeInteropExcelHelp;

public class ExcelHelperTests : IDisposable
{
    /// <summary>
    /// The folder is created when the instance is built; every workbook path in the class is
    /// combined with it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Writes a workbook whose sheet "Data" holds a header and three rows, and opens it.
    /// </summary>
    private SerializableApplication Open(string name = "book.xlsx", bool readOnly = false)
    {
        var path = Path.Combine(_folder, name);
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Data");
            // Each inner array becomes one row starting at A1, so the sheet spans A1:C4, with the
            // header in row 1 and the Ann/Oslo pair repeated in rows 2 and 4.
            sheet.Cell("A1").InsertData(new object[][]
            {
                ["Name", "City", "Amount"], ["Ann", "Oslo", 10], ["Bob", "Rome", 20], ["Ann", "Oslo", 30],
            });
            book.SaveAs(path);
        }
        // The last argument is the workbook password, null here; readOnly is passed through so
        // tests can open the same file without write access.
        return new SerializableApplication(ExcelHelper.Creating(false, new FileInfo(path), readOnly, null));
    }

    private XLWorkbook SaveAndReload(SerializableApplication excel, string name = "book.xlsx")
    {
        // Saving through Excel is what makes the helper's changes visible to ClosedXML, which
        // reads only the file on disk.
        excel.Application.ActiveWorkbook.Save();
        return new XLWorkbook(Path.Combine(_folder, name));
    }

    /// <summary>
    /// Convert.ToString turns DBNull into an empty string, so empty cells compare as "" in the
    /// assertions.
    /// </summary>
    private static string[][] Rows(DataTable table) =>
        table.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(Convert.ToString).ToArray()).ToArray()!;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void CreatingMakesAMissingWorkbookAndOpensAnExistingOneReadOnly()
    {
        // new.xlsx does not exist yet, so Creating makes it, and a null sheet name writes to its
        // default sheet, Sheet1, as the reload confirms.
        var path = Path.Combine(_folder, "new.xlsx");
        var created = new SerializableApplication(ExcelHelper.Creating(false, new FileInfo(path), false, null));
        ExcelHelper.WriteCell(created, "kept", "B2", null);
        created.Application.ActiveWorkbook.Save();
        using (var book = new XLWorkbook(path))
        {
            Assert.Equal("kept", book.Worksheet("Sheet1").Cell("B2").GetString());
        }

        var locked = Path.Combine(_folder, "locked.xlsx");
        // The third SaveAs argument is Excel's open password, so locked.xlsx is saved encrypted
        // with "pw" and becomes the open workbook's file.
        created.Application.ActiveWorkbook.SaveAs(locked, Type.Missing, "pw");
        var encrypted = new SerializableApplication(ExcelHelper.Creating(false, new FileInfo(locked), false, "pw"));
        Assert.Equal("kept", ExcelHelper.ReadCell(encrypted, "B2", "Sheet1", false));
        ExcelHelper.WriteCell(encrypted, "changed", "B2", null);
        encrypted.Application.ActiveWorkbook.Save();
        // A wrong password fails inside Excel and reaches the caller as a COMException rather than
        // a helper exception.
        Assert.Throws<COMException>(() => ExcelHelper.Creating(false, new FileInfo(locked), false, "wrong"));
        Assert.Equal("changed", ExcelHelper.ReadCell(new SerializableApplication(ExcelHelper.Creating(false, new FileInfo(locked), true, "pw")), "B2", null, false));

        var readOnly = Open(readOnly: true);
        Assert.Equal("Bob", ExcelHelper.ReadCell(readOnly, "A3", "Data", false));
        // A read-only workbook is refused by WriteCell with InvalidOperationException, while reads
        // still work.
        Assert.Throws<InvalidOperationException>(() => ExcelHelper.WriteCell(readOnly, "x", "A3", "Data"));
    }

    [Fact]
    public void WriteCellWritesValuesAndFormulasThatReadCellShows()
    {
        var excel = Open();
        // A value starting with "=" is stored as a formula: C2 + C3 is 10 + 20, so D2 reads back
        // as 30.
        ExcelHelper.WriteCell(excel, "=C2+C3", "D2", "Data");
        ExcelHelper.WriteCell(excel, "plain", "D3", "Data");

        Assert.Equal("30", ExcelHelper.ReadCell(excel, "D2", "Data", false));
        // With the last argument true the formula text is returned, and the quotes around "D2" are
        // tolerated; a plain value comes back unchanged in that mode.
        Assert.Equal("=C2+C3", ExcelHelper.ReadCell(excel, "\"D2\"", "Data", true));
        Assert.Equal("plain", ExcelHelper.ReadCell(excel, "D3", "Data", true));
        using var book = SaveAndReload(excel);
        // ClosedXML keeps formulas without the leading "=".
        Assert.Equal("C2+C3", book.Worksheet("Data").Cell("D2").FormulaA1);
        Assert.Equal("plain", book.Worksheet("Data").Cell("D3").GetString());
    }

    [Fact]
    public void RangesAreReadWrittenAppendedSelectedAndNamed()
    {
        var excel = Open();
        // With headers on, row 1 supplies the column names and the three data rows follow; numbers
        // come back as text, so 20 becomes "20".
        var withHeaders = ExcelHelper.ReadRange(excel, "A1:C4", true, "Data");
        Assert.Equal(["Name", "City", "Amount"], withHeaders.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(["Bob", "Rome", "20"], Rows(withHeaders)[1]);
        // Whole-column addresses are cut to the used rows (4), and without headers the columns
        // take their letters as names.
        var columns = ExcelHelper.ReadRange(excel, "B:C", false, "Data");
        Assert.Equal(["B", "C"], columns.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(4, columns.Rows.Count);
        var used = ExcelHelper.GetExcelRange(excel, "Data");
        // ExcelPoint takes column then row, as the header range (1,1)-(3,1) standing for A1:C1
        // shows; data from A2 to the used range's end gives the same rows as reading A1:C4 with
        // headers.
        var body = ExcelHelper.ReadRange(excel, "Data", new ExcelRange(new ExcelPoint(1, 2), used.EndExcelPoint),
            new ExcelRange(used.StartExcelPoint, new ExcelPoint(3, 1)));
        Assert.Equal(Rows(withHeaders), Rows(body));
        var blankHeader = ExcelHelper.ReadRange(excel, "Data", new ExcelRange(new ExcelPoint(1, 2), new ExcelPoint(4, 4)),
            new ExcelRange(new ExcelPoint(1, 1), new ExcelPoint(4, 1)));
        // The header range reaches the empty D1, and that column falls back to its letter "D".
        Assert.Equal(["Name", "City", "Amount", "D"], blankHeader.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
#pragma warning disable CS0612
        Assert.Equal(Rows(withHeaders), Rows(ExcelHelper.OldReadRange(excel.Application, "A1:C4", true, "Data")));
#pragma warning restore CS0612
        // A row-only address is cut to the used columns A:C; get_Address(false, false) drops the
        // dollar signs.
        Assert.Equal("A2:C3", ExcelHelper.ReadRangeAsExcelRange(excel, "2:3", "Data").get_Address(false, false));

        // Headers go to E1:G1 and the rows to E2:G4, so E3:G3 holds Bob's row.
        ExcelHelper.WriteRange(excel, withHeaders, true, "E1", "Data");
        // Appending starts below the last used row 4, so rows 5 to 7 receive Ann, Bob, Ann, and
        // A7:C7 holds Ann/Oslo/30.
        ExcelHelper.AppendRange(excel, withHeaders, false, "Data");
        ExcelHelper.WriteRangeWithValue(excel, "H1:H2", "same", "Data");
        ExcelHelper.SelectRange(excel, "A2:B3", "Data");
        // With a null address the name is given to the selection just made, A2:B3, as the final
        // check on Chosen shows.
        ExcelHelper.SetRangeName(excel, null, "Data", "Picked", true);
        ExcelHelper.SetRangeName(excel, "C2:C4", "Data", "Amounts", false);
        // A non-empty new name renames the range, an empty one deletes it, and deleting an absent
        // name throws a plain Exception.
        ExcelHelper.RangeNameRenameOrDelete(excel, "Picked", "Chosen");
        ExcelHelper.RangeNameRenameOrDelete(excel, "Amounts", "");
        Assert.Throws<Exception>(() => ExcelHelper.RangeNameRenameOrDelete(excel, "Amounts", ""));

        using var book = SaveAndReload(excel);
        var sheet = book.Worksheet("Data");
        Assert.Equal(["Name", "City", "Amount", "Bob", "Rome", "20"],
            new[] { "E1", "F1", "G1", "E3", "F3", "G3" }.Select(a => sheet.Cell(a).GetString()));
        Assert.Equal(["Ann", "Oslo", "30"], new[] { "A7", "B7", "C7" }.Select(a => sheet.Cell(a).GetString()));
        Assert.Equal(["same", "same", ""], new[] { "H1", "H2", "H3" }.Select(a => sheet.Cell(a).GetString()));
        Assert.Equal(["Chosen"], book.DefinedNames.Select(n => n.Name));
        Assert.Equal("$A$2:$B$3", book.DefinedName("Chosen")!.Ranges.Single().RangeAddress.ToString());
    }

    [Fact]
    public void HeadersAreWrittenByNameAnEmptySheetIsAppendedFromA1AndAColumnIsReadToItsLastRow()
    {
        var excel = Open();
        // Total is a computed column (Price * 2), so the single row written holds 5 and 10.
        var table = new DataTable();
        table.Columns.Add("Price", typeof(int));
        table.Columns.Add("Total", typeof(int), "Price * 2");
        table.Rows.Add(5);

        // The sheet Fresh does not exist, so appending creates it and, since it is empty, starts
        // at A1 with the headers.
        ExcelHelper.AppendRange(excel, table, true, "Fresh");
        ExcelHelper.WriteRange(excel, table, true, "B3", "Lower");
        // The used block is B3:C4, so the appended headers and row land in B5:C6, aligned with its
        // first column B.
        ExcelHelper.AppendRange(excel, table, true, "Lower");

        Assert.Equal(["Price", "Total", "5", "10"], new[] { "A1", "B1", "A2", "B2" }.Select(a => ExcelHelper.ReadCell(excel, a, "Fresh", false)));
        // Reading the single column C runs from row 1 to the last used row 6, with the empty C1
        // and C2 read as "".
        Assert.Equal([[""], [""], ["Total"], ["10"], ["Total"], ["10"]], Rows(ExcelHelper.ReadRange(excel, "C", false, "Lower")));
    }

    [Fact]
    public void ColumnsAndRowsAreInsertedDeletedAndDeduplicated()
    {
        var excel = Open();
        // "Cit" is enough to find City's column. Two columns go before it, giving Name, "", "",
        // City, Amount, and the next steps remove Amount and then insert and delete a column at A.
        ExcelHelper.InsertColumnByValue(excel, "Data", "Cit", 2);
        ExcelHelper.DeleteColumnByValue(excel, "Data", "Amount", 1);
        ExcelHelper.InsertColumn(excel, "Data", 1, 1);
        ExcelHelper.DeleteColumn(excel, "Data", "A", 1);
        // Two empty rows go in at row 3 and row 2 (Ann) is then deleted, leaving the header, two
        // empty rows, Bob and Ann in rows 1 to 5.
        ExcelHelper.AddEmptyRow(excel, "Data", 3, 2);
        ExcelHelper.DeleteRow(excel, "Data", 2, 1);
        Assert.Equal([["Name", "", "", "City"], ["", "", "", ""], ["", "", "", ""], ["Bob", "", "", "Rome"], ["Ann", "", "", "Oslo"]],
            Rows(ExcelHelper.ReadRange(excel, "A1:D5", false, "Data")));

        ExcelHelper.DeleteRow(excel, "Data", 2, 2);
        ExcelHelper.WriteCell(excel, "Bob", "A4", "Data");
        ExcelHelper.WriteCell(excel, "Oslo", "D4", "Data");
        // The (A, D) pairs Bob/Rome, Ann/Oslo and Bob/Oslo are all distinct, so nothing is
        // removed; keyed on A alone, the later Bob row goes, leaving row 4 empty.
        ExcelHelper.DistinctRowsByColumn(excel, "Data", "A,D");
        Assert.Equal([["Name", "City"], ["Bob", "Rome"], ["Ann", "Oslo"], ["Bob", "Oslo"]],
            Rows(ExcelHelper.ReadRange(excel, "A1:D4", false, "Data")).Select(r => new[] { r[0], r[3] }));
        ExcelHelper.DistinctRowsByColumn(excel, "Data", "A");
        var sheet = ExcelHelper.GetSheet(excel.Application.ActiveWorkbook, "Data", false);
        // Column 9 lies outside the used range's four columns, so it is rejected with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => ExcelHelper.RemoveDuplicatesInRange(sheet.UsedRange, [9]));

        using var book = SaveAndReload(excel);
        Assert.Equal(["Name", "Bob", "Ann", ""], Enumerable.Range(1, 4).Select(r => book.Worksheet("Data").Cell(r, 1).GetString()));
    }

    [Fact]
    public void WritesReachRowsThatAFilterHidesAndTheFilterIsAppliedAgain()
    {
        var path = Path.Combine(_folder, "filtered.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Data");
            sheet.Cell("A1").InsertData(new object[][] { ["City"], ["Oslo"], ["Rome"], ["Oslo"] });
            // The filter shows only Oslo, so row 3 (Rome) is hidden when Excel opens the file.
            sheet.Range("A1:A4").SetAutoFilter().Column(1).AddFilter("Oslo");
            book.SaveAs(path);
        }
        var excel = new SerializableApplication(ExcelHelper.Creating(false, new FileInfo(path), false, null));
        var table = new DataTable();
        table.Columns.Add("Mark");
        table.Rows.Add("a");
        table.Rows.Add("b");
        // The second value "b" lands in B3, a row the filter hides; the assertions show it is
        // written there anyway.
        ExcelHelper.WriteRange(excel, table, false, "B2", "Data");
        // Inserting at A shifts everything right by one, so the data moves to B3:C3 and the filter
        // range to B1:B4, while row 3 stays hidden.
        ExcelHelper.InsertColumn(excel, "Data", "A", 1);

        using var saved = SaveAndReload(excel, "filtered.xlsx");
        var data = saved.Worksheet("Data");
        Assert.Equal(["Rome", "b"], new[] { "B3", "C3" }.Select(a => data.Cell(a).GetString()));
        Assert.True(data.Row(3).IsHidden);
        Assert.False(data.Row(2).IsHidden);
        Assert.Equal("B1:B4", data.AutoFilter.Range.RangeAddress.ToString());
    }

    [Fact]
    public void SheetsAreAddedOrderedCopiedRenamedProtectedAndRemoved()
    {
        var excel = Open();
        var other = Path.Combine(_folder, "other.xlsx");
        using (var book = new XLWorkbook())
        {
            book.AddWorksheet("Only");
            book.SaveAs(other);
        }
        var app = excel.Application;
        ExcelHelper.AddSheet(app, "First");
        // A second sheet with an existing name is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => ExcelHelper.AddSheet(app, "First"));
        ExcelHelper.SetSheetOrder(excel, "Data", 1);
        ExcelHelper.CopySheet(app, "Data", "Copy");
        ExcelHelper.RenameSheet(app, "First", "Renamed");
        // The copy is written to other.xlsx on disk, so it can be read later without a save from
        // Excel.
        ExcelHelper.CopySheetToOtherBook(app, other, "Data", "FromOther");
        ExcelHelper.RemoveSheet(app, "Renamed");
        // GetSheet throws for an unknown sheet unless its last argument asks for creation; the
        // created sheet then comes first in the order checked below.
        Assert.Throws<Exception>(() => ExcelHelper.GetSheet(app.ActiveWorkbook, "Made", false));
        Assert.Equal("Made", ExcelHelper.GetSheet(app.ActiveWorkbook, "Made", true).Name);
        Assert.Equal(["Made", "Data", "Copy"], ExcelHelper.GetSheetsInWorbook(excel));

        ExcelHelper.ProtectSheet(app, "Data", SheetProtectionOptionsEnum.AllowSorting, "secret");
        // A password-protected sheet makes Excel refuse writes, and a wrong password fails to
        // unprotect it; both surface as COMException.
        Assert.Throws<COMException>(() => ExcelHelper.WriteCell(excel, "x", "A2", "Data"));
        Assert.Throws<COMException>(() => ExcelHelper.UnprotectSheet(app, "wrong", "Data"));
        using (var book = SaveAndReload(excel))
        {
            var protection = book.Worksheet("Data").Protection;
            Assert.True(protection.IsPasswordProtected);
            Assert.True(protection.AllowedElements.HasFlag(XLSheetProtectionElements.FormatCells));
            Assert.False(protection.AllowedElements.HasFlag(XLSheetProtectionElements.Sort));
        }
        // After unprotecting with the right password, writing to the sheet works again.
        ExcelHelper.UnprotectSheet(app, "secret", "Data");
        ExcelHelper.WriteCell(excel, "x", "A2", "Data");

        using var copied = new XLWorkbook(other);
        Assert.Equal(["Only", "FromOther"], copied.Worksheets.Select(s => s.Name));
        Assert.Equal("Ann", copied.Worksheet("FromOther").Cell("A2").GetString());
    }

    [Fact]
    public void RangeStylesAreSetAndReadBack()
    {
        var excel = Open();
        ExcelHelper.SetRangeStyle(excel, "Data", "C2:C3", new CellProperties
        {
            NumberFormat = "0.00",
            WrapText = BoolWithUnchange.True,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.VAlignTop,
            ForegroundColor = Color.Yellow,
            FontExcel = new FontExcel
            {
                FontName = "Arial", FontHeight = 14, IsBold = BoolWithUnchange.True, TextColor = Color.Red,
                Underline = FontUnderlineType.Single,
            },
            CellBorders = new CellBorders
            {
                LeftBorder = new Border { BorderStyle = BorderStyle.Dash, BorderWeight = BorderWeight.Medium, BorderColor = Color.Blue },
            },
        });

        // C3 is read back from the range styled above, so every property set on C2:C3 must appear
        // on it.
        var style = ExcelHelper.GetCellStyle(excel, "Data", "C3");
        Assert.Equal(("0.00", BoolWithUnchange.True, HorizontalAlignment.Center, VerticalAlignment.VAlignTop),
            (style.NumberFormat, style.WrapText, style.HorizontalAlignment, style.VerticalAlignment));
        Assert.Equal(Color.Yellow.ToArgb(), style.ForegroundColor!.Value.ToArgb());
        Assert.Equal(("Arial", 14d, BoolWithUnchange.True, FontUnderlineType.Single, Color.Red.ToArgb()),
            (style.FontExcel.FontName, style.FontExcel.FontHeight, style.FontExcel.IsBold, style.FontExcel.Underline, style.FontExcel.TextColor!.Value.ToArgb()));
        Assert.Equal((BorderStyle.Dash, BorderWeight.Medium, Color.Blue.ToArgb()),
            (style.CellBorders.LeftBorder.BorderStyle, style.CellBorders.LeftBorder.BorderWeight, style.CellBorders.LeftBorder.BorderColor!.Value.ToArgb()));
        // The right border was never set and reads as None.
        Assert.Equal(BorderStyle.None, style.CellBorders.RightBorder.BorderStyle);
        // ReadCell without the formula flag returns the displayed text, so the "0.00" format turns
        // 20 into "20.00".
        Assert.Equal("20.00", ExcelHelper.ReadCell(excel, "C3", "Data", false));
        ExcelHelper.SetRangeStyle(excel, "Data", "C2", new CellProperties { NumberFormatEnum = NumberFormat.Number });
        ExcelHelper.SetRangeStyle(excel, "Data", "C4", new CellProperties { NumberFormatEnum = NumberFormat.Percentage });
        // The named formats apply two decimals; C4 holds 30, so Percentage shows 30 × 100 as
        // "3000.00%".
        Assert.Equal(["10.00", "3000.00%"], new[] { "C2", "C4" }.Select(a => ExcelHelper.ReadCell(excel, a, "Data", false)));

        var styles = ExcelHelper.GetCellsRangeStyle(excel, "Data", "B2:C3");
        // Styles are keyed by address in row order, and B2, outside the styled range, is not bold.
        Assert.Equal(["B2", "C2", "B3", "C3"], styles.Keys);
        Assert.Equal(BoolWithUnchange.False, styles["B2"].FontExcel.IsBold);
        using var book = SaveAndReload(excel);
        var cell = book.Worksheet("Data").Cell("C2");
        Assert.True(cell.Style.Font.Bold);
        // Dash with Medium weight is what ClosedXML reports as MediumDashed.
        Assert.Equal(XLBorderStyleValues.MediumDashed, cell.Style.Border.LeftBorder);
    }

    [Fact]
    public void PivotTablesAreCreatedWithEachFunction()
    {
        var excel = Open();
        var functions = Enum.GetValues<XlConsolidationFunctionType>();
        foreach (var function in functions)
        {
            // With the last argument true, each pivot goes to B3 on its own sheet named after the
            // pivot; the row field given as "A1:A1" turns into the header Name, as the RowLabels
            // check shows.
            ExcelHelper.CreateNewPivot(excel, "A1:C4", "P" + function, "B3", "A1:A1", "City", "Amount", "Data", function, true);
        }
        // With false, the pivot is placed at E1 on the source sheet Data.
        ExcelHelper.CreateNewPivot(excel, "A1:C4", "Here", "E1", "Name", "City", "Amount", "Data", XlConsolidationFunctionType.Sum, false);
        // An unknown field name "Nope" fails inside Excel.
        Assert.Throws<COMException>(() => ExcelHelper.CreateNewPivot(excel, "A1:C4", "Bad", "E9", "Nope", "City", "Amount", "Data", XlConsolidationFunctionType.Sum, false));

        using var book = SaveAndReload(excel);
        var summaries = functions.Select(f => book.Worksheet("P" + f).PivotTable("P" + f)).Select(table =>
        {
            Assert.Equal("B3", table.TargetCell.Address.ToString());
            Assert.Equal(["Name"], table.RowLabels.Select(l => l.SourceName));
            Assert.Equal(["City"], table.ColumnLabels.Select(l => l.SourceName));
            return table.Values.Single().SummaryFormula;
        });
        // The summaries are listed in the order Enum.GetValues returns the eleven functions, one
        // pivot per function.
        Assert.Equal([XLPivotSummary.Sum, XLPivotSummary.Count, XLPivotSummary.CountNumbers, XLPivotSummary.Average,
            XLPivotSummary.Maximum, XLPivotSummary.Minimum, XLPivotSummary.Product, XLPivotSummary.StandardDeviation,
            XLPivotSummary.PopulationStandardDeviation, XLPivotSummary.Variance, XLPivotSummary.PopulationVariance], summaries);
        Assert.Contains("Here", book.Worksheet("Data").PivotTables.Select(t => t.Name));
    }

    [Fact]
    public void MacrosAreRefusedWithTheReasonInResultException()
    {
        var excel = Open();
        var file = Path.Combine(_folder, "twice.bas");
        // A VBA module in a file on disk, loaded below through the path flag set to true.
        File.WriteAllText(file, "Function Twice(x)\n  Twice = x * 2\nEnd Function\n");

        // The macro helpers report failures in the returned tuple: result stays null and
        // resultException wraps the cause.
        var missing = ExcelHelper.RunMacrosInBook(excel, "Data", "Hello", [], CancellationToken.None);
        var fromText = ExcelHelper.CreateThenRunMacros(excel, "Data", "Sub Hello()\nEnd Sub", [1, "a"], false, CancellationToken.None);
        // A body without a Sub header runs under the name macroName, as the expected message
        // shows.
        var fromBody = ExcelHelper.CreateThenRunMacros(excel, "Data", "Range(\"A1\").Value = 1", [], false, CancellationToken.None);
        var fromFile = ExcelHelper.CreateThenRunMacros(excel, "Data", file, [], true, CancellationToken.None);

        Assert.Null(missing.result);
        Assert.Contains("'Hello': it is not in this workbook", missing.resultException.InnerException!.Message);
        Assert.All(new[] { ("Hello", fromText), ("macroName", fromBody), ("Twice", fromFile) }, run =>
        {
            // Each created macro fails with a COMException naming it, because macros are disabled
            // in the Excel the tests drive.
            var error = Assert.IsType<COMException>(run.Item2.resultException.InnerException);
            Assert.Contains($"'{run.Item1}': macros are disabled", error.Message);
        });
        // With this feature variable set to "false", the COMException is returned directly as
        // resultException instead of wrapped; the finally resets it so other tests see the
        // default.
        Environment.SetEnvironmentVariable("FEATURE_CancelLongRunningActivityInteropExcel", "false");
        try
        {
            Assert.IsType<COMException>(ExcelHelper.RunMacrosInBook(excel, "Data", "Hello", [], CancellationToken.None).resultException);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FEATURE_CancelLongRunningActivityInteropExcel", null);
        }
    }
}

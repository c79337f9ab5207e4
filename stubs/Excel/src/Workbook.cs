// Stand-in for Excel's interop API: an open workbook, over a ClosedXML workbook and its file.
using System.IO;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using Microsoft.Vbe.Interop;

namespace Microsoft.Office.Interop.Excel;

public class Workbook
{
    internal readonly XLWorkbook XL;
    private string _path;
    private string _password;
    private IXLWorksheet _activeSheet;

    internal Workbook(Application application, XLWorkbook book, string path, bool readOnly, string password)
    {
        Application = application;
        XL = book;
        _path = path;
        _password = password;
        ReadOnly = readOnly;
        _activeSheet = book.Worksheets.FirstOrDefault(s => s.TabActive);
    }

    public Application Application { get; }

    public bool ReadOnly { get; private set; }

    public Sheets Worksheets => new(this);

    public Sheets Sheets => Worksheets;

    public Names Names => new(this);

    /// <summary>
    /// The macro modules added while the workbook is open. An .xlsx file keeps no macros.
    /// </summary>
    public VBProject VBProject { get; } = new();

    internal Worksheet ActiveSheet => new(this,
        _activeSheet != null && XL.Worksheets.Contains(_activeSheet) ? _activeSheet : XL.Worksheet(1));

    internal void Activate(Worksheet sheet)
    {
        _activeSheet = sheet.XL;
        Application.Workbooks.Activate(this);
    }

    /// <summary>
    /// Adds a pivot table over the source cells, its top-left corner at the destination cell.
    /// </summary>
    public PivotTable PivotTableWizard(object SourceType = null, object SourceData = null, object TableDestination = null,
        object TableName = null, object RowGrand = null, object ColumnGrand = null, object SaveData = null,
        object HasAutoFormat = null, object AutoPage = null, object Reserved = null, object BackgroundQuery = null,
        object OptimizeCache = null, object PageFieldOrder = null, object PageFieldWrapCount = null,
        object ReadData = null, object Connection = null)
    {
        var source = (Range)SourceData;
        var destination = (Range)TableDestination;
        var table = destination.Sheet.XL.PivotTables.Add((string)TableName, destination.Sheet.XL.Cell(destination.Top, destination.Left), source.XL);
        table.ShowGrandTotalsRows = RowGrand is true;
        table.ShowGrandTotalsColumns = ColumnGrand is true;
        return new PivotTable(table);
    }

    /// <summary>
    /// Saves the workbook to the file, encrypted when a password is given.
    /// </summary>
    public void SaveAs(object Filename, object FileFormat = null, object Password = null, object WriteResPassword = null,
        object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
        object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null,
        object Local = null)
    {
        // Every argument but Filename and Password is ignored, so the file is always written as
        // .xlsx whatever FileFormat or extension is given, where Excel writes the format asked
        // for.
        _path = Path.GetFullPath((string)Filename);
        _password = Password as string;
        ReadOnly = false;
        WorkbookFile.Save(XL, _path, _password);
    }

    public void Save()
    {
        if (ReadOnly || _path == null)
        {
            throw new COMException("The workbook is read-only or has no file, and was not saved.");
        }
        WorkbookFile.Save(XL, _path, _password);
    }

    public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
    {
        // With SaveChanges omitted, the changes are dropped without the prompt Excel shows.
        // Filename is ignored, where Excel saves the changes under that name.
        if (SaveChanges is true)
        {
            Save();
        }
        Application.Workbooks.Close(this);
        XL.Dispose();
    }

    internal int ToOle(XLColor color)
    {
        return ColorTranslator.ToOle(color.ColorType == XLColorType.Theme ? XL.Theme.ResolveThemeColor(color.ThemeColor).Color : color.Color);
    }
}

// Stand-in for Excel's interop API: the open workbooks, read from and saved to real .xlsx files
// through ClosedXML. The last one opened or activated is the active one.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class Workbooks
{
    private readonly Application _application;
    private readonly List<Workbook> _open = new();

    internal Workbooks(Application application)
    {
        _application = application;
    }

    internal Workbook Active => _open.LastOrDefault();

    public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
        object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
        object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
        object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
    {
        if (!File.Exists(Filename))
        {
            throw new COMException($"'{Filename}' could not be found.");
        }
        var password = Password as string;
        var workbook = new Workbook(_application, WorkbookFile.Load(Filename, password), Path.GetFullPath(Filename), ReadOnly is true, password);
        _open.Add(workbook);
        return workbook;
    }

    public Workbook Add()
    {
        var book = new XLWorkbook();
        // A new workbook always gets the one sheet Sheet1, where Excel adds as many sheets as the
        // application's SheetsInNewWorkbook setting says.
        book.AddWorksheet("Sheet1");
        var workbook = new Workbook(_application, book, null, false, null);
        _open.Add(workbook);
        return workbook;
    }

    internal void Activate(Workbook workbook)
    {
        _open.Remove(workbook);
        _open.Add(workbook);
    }

    internal void Close(Workbook workbook)
    {
        _open.Remove(workbook);
    }

    internal void CloseAll()
    {
        _open.Clear();
    }
}

// Stand-in for Excel's interop API: reads and writes the .xlsx file of a workbook.
using System.IO;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

internal static class WorkbookFile
{
    public static XLWorkbook Load(string path, string password)
    {
        return new XLWorkbook(new MemoryStream(File.ReadAllBytes(path)));
    }

    public static void Save(XLWorkbook book, string path, string password)
    {
        // ClosedXML reads the stream it last saved to on the next save, so that one stays open.
        var saved = new MemoryStream();
        book.SaveAs(saved);
        File.WriteAllBytes(path, saved.ToArray());
    }
}

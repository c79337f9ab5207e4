// Stand-in for Excel's interop API: a defined name and the cells it refers to.
namespace Microsoft.Office.Interop.Excel;

public interface Name
{
    string Name { get; }

    Range RefersToRange { get; }

    void Delete();
}

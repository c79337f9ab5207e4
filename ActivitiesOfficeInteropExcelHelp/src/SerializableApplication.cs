using Excel = Microsoft.Office.Interop.Excel;

namespace Activities.Office.InteropExcel
{
    /// <summary>
    /// The Excel instance that the Excel activities hand on from one step to the next.
    /// </summary>
    public class SerializableApplication
    {
        public SerializableApplication(Excel.Application application)
        {
            Application = application;
        }

        public Excel.Application Application { get; }
    }
}

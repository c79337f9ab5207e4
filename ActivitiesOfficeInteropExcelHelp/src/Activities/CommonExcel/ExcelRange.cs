namespace Activities.CommonExcel
{
    /// <summary>
    /// A rectangle of cells between two corners.
    /// </summary>
    public class ExcelRange
    {
        public ExcelRange(ExcelPoint startExcelPoint, ExcelPoint endExcelPoint)
        {
            StartExcelPoint = startExcelPoint;
            EndExcelPoint = endExcelPoint;
        }

        public ExcelPoint StartExcelPoint { get; }

        public ExcelPoint EndExcelPoint { get; }
    }
}

// Stand-in for Excel's interop API: the function that sums up a pivot data field.
namespace Microsoft.Office.Interop.Excel;

public enum XlConsolidationFunction
{
    xlSum,
    xlCount,
    xlCountNums,
    xlAverage,
    xlMax,
    xlMin,
    xlProduct,
    xlStDev,
    xlStDevP,
    xlVar,
    xlVarP
}

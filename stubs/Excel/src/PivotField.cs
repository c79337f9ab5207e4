// Stand-in for Excel's interop API: a field of a pivot table, put in the row, column or data area.
using System;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class PivotField
{
    private readonly IXLPivotTable _table;
    private readonly string _name;
    private IXLPivotValue _value;

    internal PivotField(IXLPivotTable table, string name)
    {
        _table = table;
        _name = name;
    }

    public XlPivotFieldOrientation Orientation
    {
        set
        {
            switch (value)
            {
                case XlPivotFieldOrientation.xlRowField:
                    _table.RowLabels.Add(_name);
                    break;
                case XlPivotFieldOrientation.xlColumnField:
                    _table.ColumnLabels.Add(_name);
                    break;
                // Any orientation other than row or column puts the field in the data area here.
                // Excel instead hides the field for xlHidden and makes it a page field for
                // xlPageField.
                default:
                    _value = _table.Values.Add(_name);
                    break;
            }
        }
    }

    public XlConsolidationFunction Function
    {
        set
        {
            if (_value == null)
            {
                throw new COMException($"The field '{_name}' is not in the data area.");
            }
            _value.SummaryFormula = value switch
            {
                XlConsolidationFunction.xlCount => XLPivotSummary.Count,
                XlConsolidationFunction.xlCountNums => XLPivotSummary.CountNumbers,
                XlConsolidationFunction.xlAverage => XLPivotSummary.Average,
                XlConsolidationFunction.xlMax => XLPivotSummary.Maximum,
                XlConsolidationFunction.xlMin => XLPivotSummary.Minimum,
                XlConsolidationFunction.xlProduct => XLPivotSummary.Product,
                XlConsolidationFunction.xlStDev => XLPivotSummary.StandardDeviation,
                XlConsolidationFunction.xlStDevP => XLPivotSummary.PopulationStandardDeviation,
                XlConsolidationFunction.xlVar => XLPivotSummary.Variance,
                XlConsolidationFunction.xlVarP => XLPivotSummary.PopulationVariance,
                _ => XLPivotSummary.Sum
            };
        }
    }
}

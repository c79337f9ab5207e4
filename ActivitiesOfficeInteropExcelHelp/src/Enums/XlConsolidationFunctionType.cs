namespace Activities.Office.InteropExcel.Enums
{
    /// <summary>
    /// The function that sums up the data field of a pivot table.
    /// </summary>
    public enum XlConsolidationFunctionType
    {
        Sum,
        Count,
        CountNums,
        Average,
        Max,
        Min,
        Product,
        StDev,
        StDevP,
        Var,
        VarP
    }
}

/*
 * Drives a running Excel instance through COM interop so that activities can read, write, reshape,
 * protect and style worksheets, and run VBA macros. Nearly every operation starts from the
 * application's active workbook and finds its target sheet through GetSheet, which activates the
 * sheet and can create it when asked. Most writing operations first refuse a read-only workbook.
 * Range text such as "", "3:10", "A:C", "A1:C5" or the open-ended "A2:*" forms is resolved against
 * the used range, cut back by RemoveEmptyRows and the column trimmers, and turned into a DataTable
 * by CreateDT or CreateDTForLoop. Structural edits clear an active AutoFilter first and apply its
 * criteria again afterwards, and style calls translate between Excel enums and the CellProperties
 * model through paired converters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;
using System.Drawing;
using System.Runtime.InteropServices;
using Activities.Office.InteropExcel.Properties;
using Activities.CommonExcel;
using ExcelCellProperties;
using ExcelCellProperties.Borders;
using CodeContractor.FeatureManagement;
using Activities.Office.InteropExcel.Enums;
using XLEnums;
using Excel = Microsoft.Office.Interop.Excel;

namespace Activities.Office.InteropExcel.Helpers
{
    internal static class ExcelHelper
    {
        #region Fields

        /// <summary>
        /// Static and shared by every call; WriteCell asks it on each call which write path to
        /// take. RunMacrosInBook reads RpaFeatureManager.Default directly rather than this field.
        /// </summary>
        private static IRpaFeatureManager _featureManager = RpaFeatureManager.Default;

        public const string DefaultCell = "A1";
        public const string DefaultRange = "A1:B1";
        private const int limit = 26214400;
        /// <summary>
        /// Set by Creating on each call and overwritten by the next one, so it only ever holds the
        /// file of the most recently created application.
        /// </summary>
        private static FileInfo _fileInfo;

        /// <summary>
        /// Finds the first procedure name in VBA text: the lookbehind needs "Sub" or "Function"
        /// just before, then whitespace, then a run without spaces or '(' that is directly followed
        /// by an opening parenthesis. For "Sub Report(x)" the match is " Report", which callers
        /// trim to "Report". Matching ignores case, and the Lazy wrapper builds the compiled regex
        /// only on first use.
        /// </summary>
        private static readonly Lazy<Regex> _macroNameRegex =
            new
            (
                () => new Regex("(?<=Sub|Function)\\s+[^\\s(]+\\s*(?=\\()", RegexOptions.Compiled | RegexOptions.IgnoreCase)
            );

        /// <summary>
        /// Matches the first run of letters in either case; GetCell takes it as the column part, so
        /// "ab12" yields "ab", upper-cased later to "AB".
        /// </summary>
        private static readonly Lazy<Regex> _containsLettersRegex =
            new
            (
                () => new Regex("[a-z]+", RegexOptions.Compiled | RegexOptions.IgnoreCase)
                );

        /// <summary>
        /// Matches the first run of digits. GetCell takes it as the row, and the range resolvers
        /// use IsMatch on it to tell an address such as "A1:C5" from a column span such as "A:C".
        /// </summary>
        private static readonly Lazy<Regex> _containsNumbersRegex =
            new
            (
                () => new Regex("\\d+", RegexOptions.Compiled)
                );

        #endregion




        #region Helpers (Private Methods)

        //BugDescription: ActiveSheet.AutoFilter.ShowAllData() throws COMException when AF exists but empty (all rows have been deleted from worksheet).
        //Before calling ShowAlldata, check if there is an existing AutoFilter and enableFilter = False.
        private static bool CheckExistAutoFilterAndShowData(Excel.Worksheet sheet)
        {
            // Returns false when the sheet has no AutoFilter object or filter mode is off. Callers
            // store the result and call ApplyFilter only when it was true, so criteria are never
            // applied to a sheet that had no filter.
            if (sheet.AutoFilter == null || !sheet.AutoFilterMode)
            {
                return false;
            }

            // Clearing the criteria makes rows the filter hid visible again, so the insert, delete
            // or write that follows acts on every row. The true result tells the caller to run
            // ApplyFilter once it is done.
            sheet.AutoFilter.ShowAllData();
            return true;
        }

        private static void ApplyFilter(Excel.Worksheet sheet)
        {
            // Evaluates the existing AutoFilter's criteria again over the current data, hiding
            // rows that no longer pass after the edit. It needs an AutoFilter on the sheet, which
            // callers ensure by calling it only after CheckExistAutoFilterAndShowData returned
            // true.
            sheet.AutoFilter.ApplyFilter();
        }
        #endregion
        #region Activities (Internal Methods) 



        /// <summary>
        /// The sheet is looked up without creating it, so an unknown name throws from GetSheet.
        /// Surrounding double quotes are stripped, so "\"B2\"" reads B2. With formula false the
        /// Text property is returned, the string as displayed with its number format, so a date
        /// comes back formatted. With formula true the Formula property is returned, which for a
        /// constant cell is the constant itself.
        /// </summary>
        public static string ReadCell(SerializableApplication excel, string range, string listName, bool formula)
        {
            var sheet = GetSheet(excel.Application.ActiveWorkbook, listName, false);
            
            range = range.Trim('"');
            if (!formula)
            {
                return sheet.get_Range(range, Type.Missing).Text.ToString();
            }
            else
            {

                return sheet.get_Range(range, Type.Missing).Formula.ToString();
            }
        }

        public static void WriteCell(SerializableApplication excel, string data, string cell, string listName)
        {
            // The read-only check runs before GetSheet, so on a read-only workbook no sheet gets
            // created.
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            // withCreate is true, so a missing sheet is added in front of the first sheet under
            // the name listName, and the value is written there.
            var sheet = GetSheet(excel.Application.ActiveWorkbook, listName, true);
            // With the formula feature on, text starting with '=' goes to FormulaLocal, which
            // Excel parses in the user's locale, with local function names and list separators;
            // any other text, including null or empty, goes to Value2. With the feature off, only
            // the Value2 write below runs. The two checks are complementary, so exactly one write
            // happens for a given flag state.
            if (_featureManager.IsEnabled(Features.InteropExcelFormulaActivity))
            {
                if (!String.IsNullOrEmpty(data) && data.StartsWith('='))
                {
                    sheet.get_Range(cell, Type.Missing).FormulaLocal = data;
                }
                else
                {
                    sheet.get_Range(cell, Type.Missing).Value2 = data;
                }
            }
            if (!_featureManager.IsEnabled(Features.InteropExcelFormulaActivity))
            {
                sheet.get_Range(cell, Type.Missing).Value2 = data;
            }
            // After each write the font color is set to black, replacing any text color the target
            // cells had before.
            sheet.get_Range(cell, Type.Missing).Font.Color = Color.Black;

        }

        /// <summary>
        /// Parses an A1-style address into (column, row) from the first run of letters and the
        /// first run of digits, and throws ArgumentException when either is missing. Characters
        /// around them are ignored, so "$B$12" gives (2, 12). The row is not range-checked, so "A0"
        /// gives (1, 0), and a digit run too long for an int makes Convert.ToInt32 throw
        /// OverflowException.
        /// </summary>
        private static (int, int) GetCell(string cell)
        {
            var letters = "";
            var row = 0;
            Match match = _containsLettersRegex.Value.Match(cell);
            if (match.Success)
            {
                // Upper-casing lets lower-case addresses work with the ASCII arithmetic below,
                // which subtracts 64, the code just before 'A'.
                letters = match.Value.ToUpper();
            }
            else
            {
                throw new ArgumentException(Resources.Exception_Cell_Value);
            }

            match = _containsNumbersRegex.Value.Match(cell);
            if (match.Success)
            {
                row = Convert.ToInt32(match.Value);
            }
            else
            {
                throw new ArgumentException(Resources.Exception_Cell_Value);
            }

            // The letter part is turned into a 1-based column index from ASCII codes, with 'A' =
            // 65 - 64 = 1. A single letter maps directly, for example "C" -> 3. With more letters
            // each one before the last is added and the sum multiplied by 26, and the last adds its
            // own value, for example "AB" -> 1*26 + 2 = 28 and "ABC" -> (1*26 + 2)*26 + 3 = 731.
            var letterCodes = Encoding.ASCII.GetBytes(letters);
            int column = 0;
            if (letterCodes.Count() == 1)
            {
                column = letterCodes.Select(b => (b - 64)).Sum();
            }
            else
            {
                for (int i = 0; i < letterCodes.Count(); i++)
                {
                    if (i + 1 == letterCodes.Count())
                    {
                        column += (letterCodes[i] - 64);
                    }
                    else
                    {
                        column = (column + (letterCodes[i] - 64)) * 26;
                    }

                }
            }
            return (column, row);
        }

        // Insert column
        public static void InsertColumnByValue(SerializableApplication excelApp, string listName, string columnValue, int columnsCount)
        {
            // The value is matched as part of a cell's content anywhere on the sheet, and the
            // first hit gives the column; searching "Tot" also finds a cell holding "Total". Only
            // the hit's column matters, not its row. No hit throws InvalidOperationException.
            var address = SearchCellAddressByValue(excelApp, listName, columnValue);
            if (address == null)
            {
                throw new InvalidOperationException(Resources.Exception_ValueNotFound);
            }

            // address.Column is the 1-based sheet column number of the found cell; the next
            // overload turns it into letters.
            InsertColumn(excelApp, listName, address.Column, columnsCount);
        }

        public static void InsertColumn(SerializableApplication excelApp, string listName, int column, int columnsCount)
        {
            // A number below 1 makes GetColumnName return an empty string, which then yields an
            // invalid range address in the letter overload.
            var columnName = GetColumnName(column);
            InsertColumn(excelApp, listName, columnName, columnsCount);
        }


        public static void InsertColumn(SerializableApplication excelApp, string listName, string columnName, int columnsCount)
        {
            if (excelApp.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            // The sheet is created when missing, so inserting into an unknown sheet works on a new
            // empty sheet.
            var excelSheet = GetSheet(excelApp.Application.ActiveWorkbook, listName, true);
            var autoFilterExists = CheckExistAutoFilterAndShowData(excelSheet);

            for (int i = 0; i < columnsCount; i++)
            {
                // Each pass inserts blank cells in column columnName from row 1 down to the last
                // used row, shifting only those cells right, not the entire column. The end row is
                // UsedRange.Row + Rows.Count - 1: a used range over rows 3 to 10 has Row 3 and
                // Count 8, giving "C1:C10". Formatting comes from the cells to the right.
                // Repeating columnsCount times gives that many blank columns, and zero or a
                // negative count inserts nothing.
                excelSheet.get_Range(columnName + 1, columnName + (excelSheet.UsedRange.Cells.Row + excelSheet.UsedRange.Rows.Count - 1)).Insert
                (
                    Excel.XlInsertShiftDirection.xlShiftToRight,
                    Excel.XlInsertFormatOrigin.xlFormatFromRightOrBelow
                );
            }

            // Criteria are applied again only when they were cleared at the start, and then over
            // the shifted data.
            if (autoFilterExists)
            {
                ApplyFilter(excelSheet);
            }
        }
        // Delete column
        public static void DeleteColumnByValue(SerializableApplication excelApp, string listName, string columnValue, int columnsCount)
        {
            // Same lookup as InsertColumnByValue: a partial match anywhere on the sheet, first hit
            // wins, and no hit throws InvalidOperationException before anything is deleted.
            var address = SearchCellAddressByValue(excelApp, listName, columnValue);
            if (address == null)
            {
                throw new InvalidOperationException(Resources.Exception_ValueNotFound);
            }

            DeleteColumn(excelApp, listName, address.Column, columnsCount);
        }

        public static void DeleteColumn(SerializableApplication excelApp, string listName, int column, int columnsCount)
        {
            // The number becomes letters first, so column 4 is deleted as "D".
            var columnName = GetColumnName(column);
            DeleteColumn(excelApp, listName, columnName, columnsCount);
        }


        public static void DeleteColumn(SerializableApplication excelApp, string listName, string columnName, int columnsCount)
        {
            if (excelApp.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            var excelSheet = GetSheet(excelApp.Application.ActiveWorkbook, listName, true);
            // A filter active at the start is cleared here and its criteria applied again after
            // the deletes.
            var autoFilterExists = CheckExistAutoFilterAndShowData(excelSheet);

            for (int i = 0; i < columnsCount; i++)
            {
                // EntireColumn widens the cell span to the whole sheet column, so the row bounds
                // do not limit the delete. After each delete the columns to the right move left
                // into columnName, so repeating removes columnsCount adjacent columns starting
                // there: "C" with a count of 2 removes the original C and D.
                excelSheet.get_Range(columnName + 1, columnName + excelSheet.UsedRange.Rows.Count).EntireColumn.Delete(Type.Missing);
            }

            if (autoFilterExists)
            {
                ApplyFilter(excelSheet);
            }
        }

        // Get name of the current column by number
        private static string GetColumnName(int columnNumber)
        {
            // Letters are produced right to left and inserted at the front. A number of 0 or below
            // skips the loop and gives an empty string.
            var columnName = new StringBuilder();

            // The conversion works in bijective base 26, where there is no zero digit. A remainder
            // of 0 means 'Z' and borrows one from the next place. For example, 52 gives remainder 0,
            // so it writes 'Z' and continues with 52/26 - 1 = 1 -> 'A', giving "AZ". 28 gives
            // remainder 2 -> 'B', then 1 -> 'A', giving "AB".
            while (columnNumber > 0)
            {
                int remainder = columnNumber % 26;

                if (remainder == 0)
                {
                    columnName.Insert(0, 'Z');
                    columnNumber = (columnNumber / 26) - 1;
                }
                else
                {
                    columnName.Insert(0, (char)((remainder - 1) + 'A'));
                    columnNumber = columnNumber / 26;
                }
            }

            return columnName.ToString();
        }

        // Returns first cell that contains the value.
        // If value not found returns null;
        private static Excel.Range SearchCellAddressByValue(SerializableApplication excelApp, string listName, string columnValue)
        {
            // Although it only searches, it throws on a read-only workbook and creates a missing
            // sheet through GetSheet, so the insert and delete callers fail before they change
            // anything.
            if (excelApp.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            var sheet = GetSheet(excelApp.Application.ActiveWorkbook, listName, true);
            // xlValues searches cell values rather than formulas, xlPart accepts a match inside
            // longer content, and xlNext searches forward. Find returns null when nothing matches,
            // which both callers turn into InvalidOperationException.
            return sheet.Cells.Find(columnValue, Type.Missing, Excel.XlFindLookIn.xlValues, Excel.XlLookAt.xlPart, Type.Missing, Excel.XlSearchDirection.xlNext, Type.Missing, Type.Missing, Type.Missing);
        }

        /// <summary>
        /// Builds a DataTable from an optional header range and an optional body range. Both null
        /// gives an empty table without columns, and a header with no body gives columns only.
        /// Header cells name columns by their displayed Text; a blank header cell falls back to its
        /// sheet column letter, so a header in C1:E1 with D1 empty names the middle column "D".
        /// DataTable rejects duplicate column names, so two header cells with equal text make
        /// Columns.Add throw.
        /// </summary>
        private static DataTable CreateDTForLoop(Excel.Range headerRange, Excel.Range bodyRange)
        {
            var dataTable = new DataTable();
            if (headerRange == null && bodyRange == null)
            {
                return dataTable;
            }

            if (headerRange != null)
            {
                for (int i = 0; i < headerRange.Columns.Count; i++)
                {
                    var cellValue = ((Excel.Range)headerRange.Cells[1, i + 1]).Text.ToString();
                    // Columns.Column is the sheet number of the range's first column, so i = 0
                    // names the first column: a header starting at column C (3) gives "C" when its
                    // first cell is blank.
                    dataTable.Columns.Add(string.IsNullOrWhiteSpace(cellValue)
                                                ? GetColumnName(i + headerRange.Columns.Column) : cellValue);
                }

            }

            else if (bodyRange != null)
            {
                // Without a header, each column is named by its sheet letter, starting from the
                // body's first column.
                for (int i = 0; i < bodyRange.Columns.Count; i++)
                {
                    dataTable.Columns.Add(GetColumnName(i + bodyRange.Columns.Column));
                }

            }

            if (bodyRange == null)
            {
                return dataTable;
            }

            // Value on a multi-cell range is a 1-based object[rows, columns] array; on a single
            // cell it is the scalar value, or null for an empty cell. That is why the array and
            // scalar shapes are handled apart, and why null leaves a table with columns but no
            // rows.
            var bodyValue = bodyRange.Cells.Value;
            if (bodyValue == null)
            {
                return dataTable;
            }

            if (bodyValue.GetType().IsArray)
            {
                var values = (object[,])bodyValue;
                // One buffer is reused for every row: DataRowCollection.Add(object[]) copies the
                // values into the new row, so overwriting the buffer afterwards does not change
                // earlier rows. The body must not be wider than the column count, or Add throws
                // because its input array is longer than the table.
                var rowValues = new object[bodyRange.Columns.Count];
                for (int row = 1; row < bodyRange.Rows.Count + 1; row++)
                {
                    for (int i = 0; i < bodyRange.Columns.Count; i++)
                    {
                        rowValues[i] = values[row, i + 1];
                    }
                    dataTable.Rows.Add(rowValues);
                }

            }
            else
            {
                // A single-cell body becomes one row holding that one value.
                dataTable.Rows.Add(new[] { bodyValue });
            }

            return dataTable;
        }

        /// <summary>
        /// Converts one range to a DataTable. With addHeaders the first row's displayed Text names
        /// the columns and data starts on the range's second row; without it, columns are named by
        /// sheet letters and every row is data. For B2:D5 with headers, B2, C2 and D2 name the
        /// columns and sheet rows 3 to 5 become three rows.
        /// </summary>
        private static DataTable CreateDT(Excel.Range xlrange, bool addHeaders)
        {
            var dt = new DataTable();
            var startRow = 1;
            var rowCount = xlrange.Rows.Count;
            var columnCount = xlrange.Columns.Count;
            if (addHeaders)
            {
                //add headers to datatable
                for (int i = 1; i < columnCount + 1; i++)
                {
                    var cellValue = ((Excel.Range)xlrange.Cells[startRow, i]).Text.ToString();
                    // i is 1-based here, hence the -1: in a range starting at column B (2), i = 1
                    // gives 1 + 2 - 1 = 2, named "B" when the header cell is blank.
                    dt.Columns.Add(string.IsNullOrWhiteSpace(cellValue) ? GetColumnName(i + xlrange.Columns.Column - 1) : cellValue);
                }
                startRow++;
            }
            else
            {
                //add columns 
                for (int i = 0; i < columnCount; i++)
                {
                    dt.Columns.Add(GetColumnName(i + xlrange.Columns.Column));
                }
            }

            // The whole range, header row included, is read in one Value call; the data loop
            // starts at startRow, so the header row is skipped.
            var value = xlrange.Cells.Value;
            if (value == null)
            {
                return dt;
            }

            if (value.GetType().IsArray)
            {
                var values = (object[,])value;
                var rowValues = new object[columnCount];
                // startRow carries on from the header step, so the loop starts at 2 with headers
                // and at 1 without. A one-row range with headers leaves the loop empty and returns
                // column names only.
                for (; startRow < rowCount + 1; startRow++)
                {
                    for (int i = 0; i < columnCount; i++)
                    {
                        rowValues[i] = values[startRow, i + 1];
                    }
                    dt.Rows.Add(rowValues);
                }
            }
            //If cell range contains only one cell
            else if (!addHeaders)
            {
                dt.Rows.Add(new[] { value });
            }

            return dt;

        }

        /// <summary>
        /// Every argument is checked before the workbook is touched, so a missing range, table
        /// name, result cell or any of the three field parameters throws ArgumentException with no
        /// change made.
        /// </summary>
        public static void CreateNewPivot(SerializableApplication excel, string range, string tableName, string tableResultCell, string rowParameters, string columnParameters, string valueParameters, string nameList, XlConsolidationFunctionType function, bool newPage)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }
            if (String.IsNullOrEmpty(range))
            {
                throw new ArgumentException(Resources.Exception_RangeNameEmpty);
            }
            if (String.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException(Resources.Exception_TableNameEmpty);
            }
            if (String.IsNullOrEmpty(tableResultCell))
            {
                throw new ArgumentException(Resources.Exception_TableResultCellEmpty);
            }
            if (String.IsNullOrEmpty(rowParameters) || String.IsNullOrEmpty(columnParameters) || String.IsNullOrEmpty(valueParameters))
            {
                throw new ArgumentException(Resources.Exception_ParametersEmpty);
            }

            var workbook = excel.Application.ActiveWorkbook;
            // The source data is resolved with the range syntax of ReadRangeAsExcelRange on sheet
            // nameList, which is created if missing.
            var pivotData = ReadRangeAsExcelRange(excel, range, nameList);
            // Writing the one cell as "C3:C3" makes ReadRangeAsExcelRange take its address branch,
            // since the text holds ':' and a digit, and return just that cell.
            var destinationAddress = tableResultCell + ":" + tableResultCell;
            Excel.Range pivotTableDestination;
            Excel.Worksheet tableSheet;
            // newPage puts the table on a sheet named after it. ReadRangeAsExcelRange creates that
            // sheet when missing, so the GetSheet call below without creation finds it. Otherwise
            // the table goes on the source sheet.
            if (newPage)
            {
                pivotTableDestination = ReadRangeAsExcelRange(excel, destinationAddress, tableName);
                tableSheet = GetSheet(workbook, tableName, false);
            }
            else
            {
                pivotTableDestination = ReadRangeAsExcelRange(excel, destinationAddress, nameList);
                tableSheet = GetSheet(workbook, nameList, false);
            }

            // Positional arguments: a database source, the data and destination, the table name,
            // then row grand totals, column grand totals, saving data with the table and
            // autoformat all on; background query and cache optimization off; page fields ordered
            // down then over with no wrap count.
            workbook.PivotTableWizard(
                Excel.XlPivotTableSourceType.xlDatabase,
                pivotData,
                pivotTableDestination,
                tableName,
                true,
                true,
                true,
                true,
                Type.Missing,
                Type.Missing,
                false,
                false,
                Excel.XlOrder.xlDownThenOver,
                0,
                Type.Missing,
                Type.Missing
                );

            //Get the pivot table
            var pivotTable = (Excel.PivotTable)tableSheet.PivotTables(tableName);
            // The three fields are looked up either by name or by a range on the source sheet and
            // then placed in the row, column and data areas, in that order.
            Excel.PivotField rowField = null;
            Excel.PivotField columnField = null;
            Excel.PivotField dataField = null;

            //Get pivot table fields
            if (rowParameters.Contains(':'))
            {
                // A parameter holding ':' is resolved as a range on the source sheet, and that
                // Range object is passed to PivotFields as the index. Without ':' the text is
                // taken as a field name, which is the header text of a source column such as
                // "Region".
                var headerCells = ReadRangeAsExcelRange(excel, rowParameters, nameList);
                rowField = (Excel.PivotField)pivotTable.PivotFields(headerCells);
            }
            else
            {
                rowField = (Excel.PivotField)pivotTable.PivotFields(rowParameters);
            }

            if (columnParameters.Contains(':'))
            {
                var headerCells = ReadRangeAsExcelRange(excel, columnParameters, nameList);
                columnField = (Excel.PivotField)pivotTable.PivotFields(headerCells);
            }
            else
            {
                columnField = (Excel.PivotField)pivotTable.PivotFields(columnParameters);
            }

            if (valueParameters.Contains(':'))
            {
                var headerCells = ReadRangeAsExcelRange(excel, valueParameters, nameList);
                dataField = (Excel.PivotField)pivotTable.PivotFields(headerCells);
            }
            else
            {
                dataField = (Excel.PivotField)pivotTable.PivotFields(valueParameters);
            }

            //Add a pivot field to row area
            rowField.Orientation = Excel.XlPivotFieldOrientation.xlRowField;

            //Add another pivot field to column area
            columnField.Orientation = Excel.XlPivotFieldOrientation.xlColumnField;

            //Add another pivot field to "data" area
            dataField.Orientation = Excel.XlPivotFieldOrientation.xlDataField;
            //change specific function type
            switch (function)
            {
                // Only the listed enum values set a function; any other value leaves the data
                // field with the function it got when it was placed in the data area.
                case Enums.XlConsolidationFunctionType.Count:
                    dataField.Function = Excel.XlConsolidationFunction.xlCount;
                    break;
                case Enums.XlConsolidationFunctionType.CountNums:
                    dataField.Function = Excel.XlConsolidationFunction.xlCountNums;
                    break;
                case Enums.XlConsolidationFunctionType.Average:
                    dataField.Function = Excel.XlConsolidationFunction.xlAverage;
                    break;
                case Enums.XlConsolidationFunctionType.Max:
                    dataField.Function = Excel.XlConsolidationFunction.xlMax;
                    break;
                case Enums.XlConsolidationFunctionType.Min:
                    dataField.Function = Excel.XlConsolidationFunction.xlMin;
                    break;
                case Enums.XlConsolidationFunctionType.Product:
                    dataField.Function = Excel.XlConsolidationFunction.xlProduct;
                    break;
                case Enums.XlConsolidationFunctionType.StDev:
                    dataField.Function = Excel.XlConsolidationFunction.xlStDev;
                    break;
                case Enums.XlConsolidationFunctionType.StDevP:
                    dataField.Function = Excel.XlConsolidationFunction.xlStDevP;
                    break;
                case Enums.XlConsolidationFunctionType.Sum:
                    dataField.Function = Excel.XlConsolidationFunction.xlSum;
                    break;
                case Enums.XlConsolidationFunctionType.Var:
                    dataField.Function = Excel.XlConsolidationFunction.xlVar;
                    break;
                case Enums.XlConsolidationFunctionType.VarP:
                    dataField.Function = Excel.XlConsolidationFunction.xlVarP;
                    break;
            }
        }

        /// <summary>
        /// Fills dt from row i through rowCount, reading two cells per step: k walks the left half
        /// of the columns and j the right half, so with 6 columns the pairs read are columns 1 and
        /// 4, 2 and 5, 3 and 6. Each cell is read through its own Value2 call, and the buffer is
        /// copied into a new row by Rows.Add.
        /// </summary>
        private static DataTable LargeFileDt(Excel.Range xlrange, DataTable dt, int i, int rowCount, int columnCount)
        {
            var rowValues = new object[columnCount];
            for (; i < rowCount + 1; i++)
            {
                for (int k = 0, j = columnCount / 2; k < columnCount / 2 && j < columnCount; k++, j++)
                {
                    var cell1 = xlrange[i, k + 1] as Excel.Range;
                    var cell2 = xlrange[i, j + 1] as Excel.Range;
                    rowValues[k] = cell1.Value2;
                    rowValues[j] = cell2.Value2;
                }
                dt.Rows.Add(rowValues);
            }
            return dt;
        }
        /// <summary>
        /// Marked obsolete. Builds the table like CreateDT but reads Value2, which gives dates as
        /// serial numbers and currency as plain doubles, and indexes the array through dynamic.
        /// </summary>
        [Obsolete]
        private static DataTable OldCreateDT(Excel.Range xlrange, bool addHeaders)
        {
            {
                var dataTable = new DataTable();

                var startRow = 1;
                var rowCount = xlrange.Rows.Count;
                var columnCount = xlrange.Columns.Count;
                if (addHeaders)
                {
                    //add headers to datatable
                    for (int i = 1; i < columnCount + 1; i++)
                    {
                        var cellValue = ((Excel.Range)xlrange.Cells[startRow, i]).Text.ToString();
                        dataTable.Columns.Add(string.IsNullOrWhiteSpace(cellValue) ? GetColumnName(i + xlrange.Columns.Column - 1) : cellValue);
                    }
                    startRow++;
                }
                else
                {
                    //add columns 
                    for (int i = 0; i < columnCount; i++)
                    {
                        dataTable.Columns.Add(GetColumnName(i + xlrange.Columns.Column));
                    }
                }

                var value = xlrange.Cells.Value2;
                if (value == null)
                {
                    return dataTable;
                }
                else if (value.GetType().IsArray)
                {
                    dynamic values = value;
                    var rowValues = new object[columnCount];
                    for (; startRow < rowCount + 1; startRow++)
                    {
                        for (int i = 0; i < columnCount; i++)
                        {
                            rowValues[i] = values[startRow, i + 1];
                        }
                        dataTable.Rows.Add(rowValues);
                    }
                }
                //If cell range contains only one cell
                else if (!addHeaders)
                {
                    dataTable.Rows.Add(new[] { value });
                }

                return dataTable;
            }
        }

        /// <summary>
        /// Returns the corners of the sheet's UsedRange as points built from column and row
        /// numbers. A used range starting at B3 with 4 columns and 5 rows gives start (2, 3) and
        /// end (2 + 4 - 1, 5 + 3 - 1) = (5, 7).
        /// </summary>
        public static ExcelRange GetExcelRange(SerializableApplication excel, string sheetName)
        {
            var sheet = GetSheet(excel.Application.ActiveWorkbook, sheetName, false);

            var startPoint = new ExcelPoint(sheet.UsedRange.Column, sheet.UsedRange.Row);

            var endCol = sheet.UsedRange.Column + sheet.UsedRange.Columns.Count - 1;
            var endRow = sheet.UsedRange.Rows.Count + sheet.UsedRange.Row - 1;

            var endPoint = new ExcelPoint(endCol, endRow);

            return new ExcelRange(startPoint, endPoint);
        }

        /// <summary>
        /// Reads by explicit body and optional header ranges; the string forms of their start and
        /// end points are passed to get_Range. Unlike the string overload, there is no used-range
        /// trimming and no AutoFilter handling here.
        /// </summary>
        public static DataTable ReadRange(SerializableApplication excel, string sheetName, ExcelRange bodyRange, ExcelRange headerRange = null)
        {
            var sheet = GetSheet(excel.Application.ActiveWorkbook, sheetName, false);


            var bodyExcelRange = sheet.get_Range(bodyRange.StartExcelPoint.ToString(), bodyRange.EndExcelPoint.ToString());
            Excel.Range headerExcelRange = null;
            if (headerRange != null)
            {
                headerExcelRange = sheet.get_Range(headerRange.StartExcelPoint.ToString(), headerRange.EndExcelPoint.ToString());
            }

            return CreateDTForLoop(headerExcelRange, bodyExcelRange);
        }

        /// <summary>
        /// Reads a range given as text, resolving it against the used range with empty rows and
        /// columns trimmed. Accepted forms: empty for the whole used area, "3:10" for rows, "A2:*",
        /// "A2:*15" and "A2:D*" for open ends, "A1:C5" as written, "A:C" for columns, "5" for rows
        /// from 5 on, and "C" for one column. Any shape that ends up with no values returns an
        /// empty DataTable.
        /// </summary>
        public static DataTable ReadRange(SerializableApplication excel, string range, bool addHeaders, string sheetName)
        {
            var sheet = GetSheet(excel.Application.ActiveWorkbook, sheetName, false);

            //Before calling ShowAlldata, check if there is an existing AutoFilter and enableFilter = False.
            Excel.Range xlRange = null;
            // A local check is used instead of CheckExistAutoFilterAndShowData because this path
            // never applies the criteria again; filtered-out rows are shown before the range is
            // worked out.
            bool autoFilterExists = sheet != null && sheet.AutoFilter != null && sheet.AutoFilterMode;
            if (autoFilterExists)
            {
                sheet.AutoFilter.ShowAllData();
            }


            // The whole used range, cut at its last non-empty row and then at empty columns on
            // both sides. An empty sheet gives null, which the end check turns into an empty
            // table.
            if (string.IsNullOrWhiteSpace(range))
            {
                xlRange = RemoveEmptyColumn(sheet, GetUsedRangeWithOutEmptyRow(sheet));
            }
            else if (range.Contains(':'))
            {
                // Only the first two parts are used, so "A1:B2:C3" reads from A1 to B2.
                var bounds = range.Split(':');
                var firstRange = bounds[0];
                var secondRange = bounds[1];
                // Both parts digits: a row span across the trimmed used range's columns. With used
                // columns B to E, "3:10" reads B3:E10, then trims empty side columns. An empty
                // part also passes this test, so "5:" makes int.Parse throw FormatException.
                if (bounds.All(x => x.All(char.IsDigit)))
                {
                    xlRange = GetUsedRangeWithOutEmptyRow(sheet);
                    if (xlRange == null)
                    {
                        return new DataTable();
                    }
                    var firstRow = int.Parse(firstRange);
                    var lastRow = int.Parse(secondRange);
                    xlRange = RemoveEmptyColumn(sheet, sheet.get_Range(sheet.Cells[firstRow, xlRange.Column], sheet.Cells[lastRow, xlRange.Column + xlRange.Columns.Count - 1]));
                }
                else if (secondRange.Contains('*'))
                {
                    // "A2:*" runs from the anchor to the bottom-right cell of the used range, then
                    // is cut at its last non-empty column. With data in A1:F20, "B3:*" gives
                    // B3:F20 before that cut.
                    if (secondRange.Length == 1)
                    {
                        var fullRange = GetUsedRangeWithOutEmptyRow(sheet);
                        if (fullRange == null)
                        {
                            return new DataTable();
                        }

                        xlRange = RemoveEmptyRightColumn(sheet, sheet.get_Range(firstRange, fullRange.Cells[fullRange.Rows.Count, fullRange.Columns.Count]));
                    }
                    else if (secondRange.Length >= 2)
                    {
                        var fullRange = GetUsedRangeWithOutEmptyRow(sheet);
                        if (fullRange == null)
                        {
                            return new DataTable();
                        }

                        if (secondRange.StartsWith('*'))
                        {
                            // "*15" keeps the used range's last column and takes row 15 as
                            // written: with data in A1:F20, "B2:*15" gives B2:F15. Characters
                            // other than digits left after trimming the star make Convert.ToInt32
                            // throw FormatException.
                            var col = fullRange.Column + fullRange.Columns.Count - 1;
                            var row = Convert.ToInt32(secondRange.Trim('*'));
                            var lastCell = sheet.Cells[row, col];
                            xlRange = RemoveEmptyRightColumn(sheet, sheet.get_Range(firstRange, lastCell));
                        }
                        else if (secondRange.EndsWith('*'))
                        {
                            // "D*" keeps column D as written and ends on the last non-empty row:
                            // with data over rows 2 to 20, Row 2 plus Count 19 minus 1 gives 20,
                            // so "B2:D*" reads B2:D20, without a column cut.
                            var endCol = secondRange.Trim('*');
                            var endRow = fullRange.Rows.Count + fullRange.Row - 1;
                            var endOfCell = endCol + endRow;

                            xlRange = sheet.get_Range(firstRange, endOfCell);
                        }
                    }

                    // Null arrives when the right-column cut found no value, or when the star sits
                    // in the middle of the second part, which no branch above handles.
                    if (xlRange == null)
                    {
                        return new DataTable();
                    }

                    // get_Range with two corners returns the rectangle they span, with its
                    // top-left cell first, so an anchor lying right of or below the data end can
                    // leave the range starting somewhere else. In that case the range is rebuilt
                    // from the anchor to its bottom-right cell.
                    var anchor = GetCell(firstRange);
                    var anchorColumn = anchor.Item1;
                    var anchorRow = anchor.Item2;
                    var rangeColumn = xlRange.Cells.Column;
                    if (xlRange.Cells.Row != anchorRow || anchorColumn != rangeColumn)
                    {
                        xlRange = sheet.get_Range(firstRange, xlRange.Cells[xlRange.Rows.Count, xlRange.Columns.Count]);
                    }
                }
                else if (_containsNumbersRegex.Value.IsMatch(range))
                {
                    // An address pair with digits, such as "A1:C5", is taken as written, with no
                    // trimming.
                    xlRange = sheet.get_Range(firstRange, secondRange);
                }
                else
                {
                    // Letters only, such as "A:C": the column span runs from the used range's
                    // first row to its last non-empty row, and then rows that are empty within
                    // just those columns are cut from the bottom. With data over rows 2 to 20 this
                    // starts as "A2:C20".
                    xlRange = GetUsedRangeWithOutEmptyRow(sheet);
                    if (xlRange == null)
                    {
                        return new DataTable();
                    }

                    var startRow = ((Excel.Range)xlRange[1, 1]).Row;
                    xlRange = sheet.get_Range(firstRange + startRow, secondRange + (startRow + xlRange.Rows.Count - 1));
                    xlRange = RemoveEmptyRows(sheet, xlRange);

                }
            }
            else
            {
                // A single token: the used range is trimmed on all sides first, and an empty sheet
                // returns an empty table right away.
                xlRange = RemoveEmptyColumn(sheet, GetUsedRangeWithOutEmptyRow(sheet));
                if (xlRange == null)
                {
                    return new DataTable();
                }

                if (range.All(char.IsDigit))
                {
                    // Rows from startRow to the last used row, across the trimmed used columns:
                    // data in B2:E20 with "5" gives B5:E20, then the side columns are trimmed
                    // again because the fewer rows may leave some empty. A start beyond row 20
                    // returns an empty table.
                    var startRow = int.Parse(range);
                    if ((xlRange.Row + xlRange.Rows.Count - 1) < startRow) //if range number out of used range area
                    {
                        return new DataTable();
                    }

                    var endRow = xlRange.Rows.Count + xlRange.Row - 1;
                    xlRange = sheet.get_Range(sheet.Cells[startRow, xlRange.Column], sheet.Cells[endRow, xlRange.Columns.Count + xlRange.Column - 1]);
                    xlRange = RemoveEmptyColumn(sheet, xlRange);
                }
                else
                {
                    // A column letter gives that column from row 1 to the last used row, then
                    // empty rows are cut from the bottom: "C" with data ending on row 20 starts as
                    // C1:C20.
                    xlRange = sheet.get_Range(range + 1, range + (xlRange.Row + xlRange.Rows.Count - 1));

                    xlRange = RemoveEmptyRows(sheet, xlRange);
                }

            }


            // The trimming helpers return null when a cut range has no values, which ends here as
            // an empty table.
            if (xlRange == null)
            {
                return new DataTable();
            }
            if (autoFilterExists)
            {
                sheet.AutoFilter.ShowAllData();
            }

            return CreateDT(xlRange, addHeaders);
        }

        /// <summary>
        /// Resolves the same range syntax without column trimming and returns the Excel range
        /// itself, creating the sheet when missing. The row form starts at column A and spans as
        /// many columns as the used range has, and the column form ends at row Rows.Count, a count,
        /// not a row number. For trimmed data in C2:E10, "3:10" gives A3:C10 and "A:C" gives A1:C9.
        /// </summary>
        public static Excel.Range ReadRangeAsExcelRange(SerializableApplication excel, string range, string sheetName)
        {
            var sheet = GetSheet(excel.Application.ActiveWorkbook, sheetName, true);

            Excel.Range xlRange = null;
            if (string.IsNullOrWhiteSpace(range))
            {
                // An empty text gives the used range cut at its last non-empty row, or null on an
                // empty sheet.
                xlRange = GetUsedRangeWithOutEmptyRow(sheet);
            }
            else if (range.Contains(':'))
            {
                var bounds = range.Split(':');
                if (bounds.All(x => x.All(char.IsDigit)))
                {
                    xlRange = GetUsedRangeWithOutEmptyRow(sheet);
                    var startRow = int.Parse(bounds[0]);
                    var endRow = int.Parse(bounds[1]);
                    xlRange = sheet.get_Range(sheet.Cells[startRow, 1], sheet.Cells[endRow, xlRange.Columns.Count]);
                }
                else if (_containsNumbersRegex.Value.IsMatch(range))
                {
                    // An address pair with digits is used as written, with no trimming.
                    xlRange = sheet.get_Range(bounds[0], bounds[1]);
                }
                else
                {
                    xlRange = GetUsedRangeWithOutEmptyRow(sheet);
                    // A letters-only span such as "A:C" runs from row 1 to row Rows.Count of the
                    // trimmed used range.
                    xlRange = sheet.get_Range(bounds[0] + 1, bounds[1] + xlRange.Rows.Count);

                }
            }
            else
            {
                xlRange = GetUsedRangeWithOutEmptyRow(sheet);
                if (range.All(char.IsDigit))
                {
                    var startRow = int.Parse(range);
                    // A row number: from that row in column A to the corner at the used range's
                    // row count and column count.
                    xlRange = xlRange.get_Range(sheet.Cells[startRow, 1], sheet.Cells[xlRange.Rows.Count, xlRange.Columns.Count]);
                }
                else
                {
                    // A column letter: from row 1 to row Rows.Count of the trimmed used range, so
                    // "C" with 9 used rows gives C1:C9.
                    xlRange = sheet.get_Range(range + 1, range + xlRange.Rows.Count);
                }
            }

            return xlRange;
        }
        /// <summary>
        /// Writes optional headers cell by cell, then every row in one assignment of a 2D array, so
        /// the data needs a single COM write. An empty startCell means A1. With startCell "B3", 2
        /// columns, 4 rows and headers, the names go to B3:C3 and the data to B4:C7.
        /// </summary>
        public static void WriteRange(SerializableApplication excel, System.Data.DataTable dt, bool addHeaders, string startCell, string listName)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            var worksheet = GetSheet(excel.Application.ActiveWorkbook, listName, true);
            // A filter active at the start is cleared so all rows are written, and its criteria
            // are applied again at the end.
            var autoFilterExists = CheckExistAutoFilterAndShowData(worksheet);
            int startRow, startCol;
            if (string.IsNullOrWhiteSpace(startCell))
            {
                startRow = 1;
                startCol = 1;
            }
            else
            {
                (startCol, startRow) = GetCell(startCell);
            }

            if (addHeaders)
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    worksheet.Cells[startRow, i + startCol] = dt.Columns[i].ColumnName;
                }

                // Data starts one row below the headers.
                startRow++;
            }

            // The zero-based array has the same shape as the target range, so values[m, j] lands
            // in the m-th row and j-th column of it.
            var values = new object[dt.Rows.Count, dt.Columns.Count];
            for (int m = 0; m < dt.Rows.Count; m++)
            {
                var dr = dt.Rows[m];
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    values[m, j] = dr[j];
                }
            }

            var firstCell = (Excel.Range)worksheet.Cells[startRow, startCol];
            // The last cell is the start cell shifted by the row and column counts minus one, so
            // the target has exactly the array's shape.
            var lastCell = (Excel.Range)worksheet.Cells[startRow + dt.Rows.Count - 1, startCol + dt.Columns.Count - 1];
            worksheet.get_Range(firstCell, lastCell).Value = values;

            if (autoFilterExists)
            {
                ApplyFilter(worksheet);
            }
        }

        /// <summary>
        /// Assigning one value to Value2 of a multi-cell range fills every cell with it: "B2:D4"
        /// with "x" writes nine cells. The range is resolved by ReadRangeAsExcelRange, so a missing
        /// sheet is created first.
        /// </summary>
        public static void WriteRangeWithValue(SerializableApplication excel, string range, string value, string listName)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            var rangeObject = ReadRangeAsExcelRange(excel, range, listName);
            rangeObject.Value2 = value;
        }

        /// <summary>
        /// Writes below the existing data of the sheet, optionally starting with a header row, as
        /// one array assignment like WriteRange.
        /// </summary>
        public static void AppendRange(SerializableApplication excel, System.Data.DataTable dt, bool addHeaders, string listName)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            var worksheet = GetSheet(excel.Application.ActiveWorkbook, listName, true);
            var autoFilterExists = CheckExistAutoFilterAndShowData(worksheet);
            // The append starts on the row right after the last non-empty row of the used range,
            // aligned with its first column. An empty sheet makes usedRange null, and the append
            // starts at A1.
            var usedRange = GetUsedRangeWithOutEmptyRow(worksheet);

            var startCol = usedRange?.Column ?? 1;
            // For data in B2:D10, usedRange has Column 2, Row 2 and 9 rows, so the append starts
            // at column 2 on row 9 + 2 = 11.
            var startRow = usedRange == null ? 1 : usedRange.Rows.Count + usedRange.Row;

            // Headers go on the first free row and the data starts one row below them.
            if (addHeaders)
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    worksheet.Cells[startRow, i + startCol] = dt.Columns[i].ColumnName;
                }

                startRow++;
            }

            var values = new object[dt.Rows.Count, dt.Columns.Count];
            for (int m = 0; m < dt.Rows.Count; m++)
            {
                var dr = dt.Rows[m];
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    values[m, j] = dr[j];
                }
            }

            var firstCell = (Excel.Range)worksheet.Cells[startRow, startCol];
            var lastCell = (Excel.Range)worksheet.Cells[startRow + dt.Rows.Count - 1, startCol + dt.Columns.Count - 1];
            // All rows are written in one assignment; an active filter is applied again
            // afterwards.
            worksheet.get_Range(firstCell, lastCell).Value = values;

            if (autoFilterExists)
            {
                ApplyFilter(worksheet);
            }
        }

        /// <summary>
        /// Marked obsolete. Takes the raw application, resolves the range the way
        /// ReadRangeAsExcelRange does, without AutoFilter handling or column trimming, and builds
        /// the table with OldCreateDT.
        /// </summary>
        [Obsolete]
        public static DataTable OldReadRange(Excel.Application excel, string range, bool addHeaders, string sheetName)
        {
            var sheet = GetSheet(excel.ActiveWorkbook, sheetName, false);
            Excel.Range xlRange = null;
            if (string.IsNullOrWhiteSpace(range))
            {
                xlRange = GetUsedRangeWithOutEmptyRow(sheet);
            }
            else if (range.Contains(':'))
            {
                var bounds = range.Split(':');
                if (bounds.All(x => x.All(char.IsDigit)))
                {
                    xlRange = GetUsedRangeWithOutEmptyRow(sheet);
                    var startRow = int.Parse(bounds[0]);
                    var endRow = int.Parse(bounds[1]);
                    xlRange = sheet.get_Range(sheet.Cells[startRow, 1], sheet.Cells[endRow, xlRange.Columns.Count]);
                }
                else if (_containsNumbersRegex.Value.IsMatch(range))
                {
                    xlRange = sheet.get_Range(bounds[0], bounds[1]);
                }
                else
                {
                    xlRange = GetUsedRangeWithOutEmptyRow(sheet);
                    xlRange = sheet.get_Range(bounds[0] + 1, bounds[1] + xlRange.Rows.Count);

                }
            }
            else
            {
                xlRange = GetUsedRangeWithOutEmptyRow(sheet);
                if (range.All(char.IsDigit))
                {
                    var startRow = int.Parse(range);
                    xlRange = xlRange.get_Range(sheet.Cells[startRow, 1], sheet.Cells[xlRange.Rows.Count, xlRange.Columns.Count]);
                }
                else
                {
                    xlRange = sheet.get_Range(range + 1, range + xlRange.Rows.Count);
                }

            }

            return OldCreateDT(xlRange, addHeaders);
        }

        /// <summary>
        /// Resolves the range over the sheet's raw UsedRange and selects it. Range.Select needs the
        /// sheet to be active, which GetSheet has just done.
        /// </summary>
        public static void SelectRange(SerializableApplication excel, string range, string sheetName)
        {
            var sheet = GetSheet(excel.Application.ActiveWorkbook, sheetName, false);
            var xlRange = GetRange(range, sheet);
            xlRange.Select();
        }

        /// <summary>
        /// With cellsSelected the active window's current selection is named, and range and
        /// sheetName are ignored. Assigning Name defines a workbook name for the range; Excel
        /// rejects text that is not a valid name.
        /// </summary>
        public static void SetRangeName(SerializableApplication excel, string range, string sheetName, string rangeName, bool cellsSelected)
        {
            Excel.Range rangeSelect;
            if (cellsSelected)
            {
                rangeSelect = excel.Application.ActiveWindow.RangeSelection;
            }
            else
            {
                var sheet = GetSheet(excel.Application.ActiveWorkbook, sheetName, false);
                rangeSelect = GetRange(range, sheet);
            }
            rangeSelect.Name = rangeName;
        }

        public static void RangeNameRenameOrDelete(SerializableApplication excel, string rangeName, string newName)
        {
            var wb = excel.Application.ActiveWorkbook;
            var hasRangeName = false;
            // The Names collection is 1-based, hence the loop from 1 to Count inclusive.
            for (var i = 1; i <= wb.Names.Count; i++)
            {
                var name = wb.Names.Item(i);
                if (name.Name != rangeName)
                {
                    continue;
                }
                hasRangeName = true;
                if (!string.IsNullOrEmpty(newName))
                {
                    // Renaming is done by giving the same range the new name and then deleting the
                    // old entry; with an empty newName only the delete runs, so the name is
                    // removed.
                    name.RefersToRange.Name = newName;
                }
                name.Delete();
                // The loop stops at the first entry whose name matches exactly.
                break;
            }
            if (!hasRangeName)
            {
                // No matching name throws a plain Exception with the name in its message.
                throw new Exception(string.Format(Resources.Error_RangeNameNotFound, rangeName));
            }
        }

        /// <summary>
        /// Resolves the range syntax against either the raw UsedRange or, with searchToStyles, the
        /// used range cut at its last non-empty row. Used by the selection, naming and style
        /// methods. Row forms start in column A and end at the used range's column count, so a used
        /// range in C1:E10 turns "3:5" into A3:C5.
        /// </summary>
        private static Excel.Range GetRange(string range, Excel.Worksheet sheet, bool searchToStyles = false)
        {
            var xlsRange = searchToStyles ? GetUsedRangeWithOutEmptyRow(sheet) : sheet.UsedRange;
            if (!string.IsNullOrWhiteSpace(range))
            {
                if (range.Contains(':') && range.Split(':').Length > 1)
                {
                    var bounds = range.Split(':');
                    if (bounds.All(x => x.All(char.IsDigit)))
                    {
                        var startRow = int.Parse(bounds[0]);
                        var endRow = int.Parse(bounds[1]);
                        xlsRange = sheet.get_Range(sheet.Cells[startRow, 1], sheet.Cells[endRow, xlsRange.Columns.Count]);
                    }
                    else if (_containsNumbersRegex.Value.IsMatch(range))
                    {
                        // An address pair with digits, such as "B2:D4", is used as written.
                        xlsRange = sheet.get_Range(bounds[0], bounds[1]);
                    }
                    else
                    {
                        // A letters-only span such as "A:C" runs from row 1 to row Rows.Count of
                        // the base range.
                        xlsRange = sheet.get_Range(bounds[0] + 1, bounds[1] + xlsRange.Rows.Count);
                    }
                }
                else if (range.All(char.IsDigit))
                {
                    var startRow = int.Parse(range);
                    // A single row number runs from that row in column A to the base range's row
                    // and column counts.
                    xlsRange = xlsRange.get_Range(sheet.Cells[startRow, 1], sheet.Cells[xlsRange.Rows.Count, xlsRange.Columns.Count]);
                }
                else
                {
                    // A single column letter runs from row 1 to row Rows.Count of the base range.
                    xlsRange = sheet.get_Range(range + 1, range + xlsRange.Rows.Count);
                }
            }
            return xlsRange;
        }

        /// <summary>
        /// UsedRange can reach past the data into cells that only carry formatting; cutting it at
        /// the last row with a value leaves just the rows that hold data, and null when there is
        /// none.
        /// </summary>
        private static Excel.Range GetUsedRangeWithOutEmptyRow(Excel.Worksheet sheet)
        {
            var fullRange = sheet.UsedRange;
            return RemoveEmptyRows(sheet, fullRange);
        }

        private static Excel.Range RemoveEmptyRows(Excel.Worksheet sheet, Excel.Range xlRange)
        {
            var columns = xlRange.Columns.Count;
            // A backward search by rows for "*" wraps around from the first cell to the
            // bottom-right, so the first hit is in the last row with any content.
            var lastRow = xlRange.Cells.Find("*", Type.Missing, Type.Missing,
                                             Type.Missing, Excel.XlSearchOrder.xlByRows,
                                             Excel.XlSearchDirection.xlPrevious, false,
                                             Type.Missing, Type.Missing)?.Row;

            // Null means the range holds nothing; callers treat it as empty and return an empty
            // table or null.
            if (lastRow == null)
            {
                return null;
            }

            var endColumn = xlRange.Column + columns - 1;
            // The first row and the columns are kept; only the bottom is cut: A1:D50 with its last
            // value in row 12 becomes A1:D12.
            return sheet.get_Range(sheet.Cells[xlRange.Row, xlRange.Column], sheet.Cells[lastRow, endColumn]);
        }

        /// <summary>
        /// Trims the right side first, then the left. Null input, or a right cut that finds
        /// nothing, passes null through, so callers can hand it the result of
        /// GetUsedRangeWithOutEmptyRow directly.
        /// </summary>
        private static Excel.Range RemoveEmptyColumn(Excel.Worksheet sheet, Excel.Range range)
        {
            if (range == null)
            {
                return null;
            }

            range = RemoveEmptyRightColumn(sheet, range);
            if (range == null)
            {
                return null;
            }

            range = RemoveEmptyLeftColumn(sheet, range);
            return range;
        }

        /// <summary>
        /// This works like RemoveEmptyRows but searches by columns, so the range ends at its last
        /// non-empty column. The index is converted from a sheet column to a range-relative one:
        /// lastColumn - range.Column + 1.
        /// </summary>
        private static Excel.Range RemoveEmptyRightColumn(Excel.Worksheet sheet, Excel.Range range)
        {
            var lastColumn = range.Cells.Find("*", Type.Missing, Type.Missing,
                Type.Missing,
                Excel.XlSearchOrder.xlByColumns,
                Excel.XlSearchDirection.xlPrevious, false,
                Type.Missing, Type.Missing)?.Column;
            if (lastColumn == null)
            {
                return null;
            }

            // For C1:H10 with the last value in column F (6), the cut ends at relative column 6 -
            // 3 + 1 = 4, giving C1:F10.
            return sheet.get_Range(range.Cells[1, 1], range.Cells[range.Rows.Count, lastColumn - range.Column + 1]);
        }

        /// <summary>
        /// Scans relative columns from 1 up with CheckRangeHasValue and starts the result at the
        /// first one holding a value: B1:F5 with B and C empty gives startColumn 3 and so D1:F5.
        /// Each check reads the values of the whole range again.
        /// </summary>
        private static Excel.Range RemoveEmptyLeftColumn(Excel.Worksheet sheet, Excel.Range range)
        {
            var startColumn = 1;
            var endColumn = range.Columns.Count;
            for (; startColumn <= endColumn; startColumn++)
            {
                if (CheckRangeHasValue(range, startColumn))
                {
                    break;
                }
            }

            if (startColumn == 0)
            {
                return null;
            }

            return sheet.get_Range(range.Cells[1, startColumn],
                                   range.Cells[range.Rows.Count, endColumn]);
        }

        /// <summary>
        /// column is 1-based within the range and is used only for multi-cell ranges; a single
        /// cell's scalar value is checked whatever column is passed. A cell counts when it is not
        /// null and its ToString is not empty, so 0 and false count as values.
        /// </summary>
        private static bool CheckRangeHasValue(Excel.Range range, int column)
        {
            var value = range.Cells.Value;
            if (value == null)
            {
                return false;
            }
            else if (value.GetType().IsArray)
            {
                object[,] objects = (object[,])value;
                for (int i = 1; i <= range.Rows.Count; i++)
                {
                    var cellValue = objects[i, column];
                    if (cellValue != null && !String.IsNullOrEmpty(cellValue.ToString()))
                    {
                        return true;
                    }
                }
                return false;
            }
            else if (value is string str)
            {
                return !string.IsNullOrEmpty(str);
            }
            return !String.IsNullOrEmpty(value.ToString());
        }

        public static void AddEmptyRow(SerializableApplication excel, string listName, int rowAfter, int countRow)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            // Rows[rowAfter] is the whole row with that number; the sheet is created when missing.
            Excel.Range curRow = (Excel.Range)GetSheet(excel.Application.ActiveWorkbook, listName, true).Rows[rowAfter, Type.Missing];
            for (var i = 0; i < countRow; i++)
            {
                // Each insert puts a blank row at that position and pushes existing rows down, and
                // curRow moves along with its row, so 3 passes at row 5 leave rows 5 to 7 blank
                // and the old row 5 at row 8.
                curRow.Insert(Excel.XlInsertShiftDirection.xlShiftDown, false);
            }
        }

        public static void DeleteRow(SerializableApplication excel, string listName, int rowAfter, int countRow)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            var sheet = GetSheet(excel.Application.ActiveWorkbook, listName, true);
            // Each delete pulls the rows below up into rowAfter, so repeating removes consecutive
            // rows: rowAfter 5 with a count of 3 removes rows 5, 6 and 7.
            for (var i = 0; i < countRow; i++)
            {
                ((Excel.Range)sheet.Rows[rowAfter, Type.Missing]).Delete(Excel.XlInsertShiftDirection.xlShiftDown);
            }
        }

        /// <summary>
        /// Removes rows whose values repeat in the chosen columns, keeping the first occurrence,
        /// over the whole sheet grid. The column text is a comma list ("A,C"), a span ("B:D") or a
        /// single column ("B"). xlNo means the first row counts as data, so a header row takes part
        /// in the comparison.
        /// </summary>
        public static void DistinctRowsByColumn(SerializableApplication excel, string listName, string column)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new ArgumentException(Resources.Exception_ReadOnlyModeEnabled);
            }
            if (string.IsNullOrEmpty(column))
            {
                throw new ArgumentException(Resources.Exception_ColumnNameEmpty);
            }

            var worksheet = GetSheet(excel.Application.ActiveWorkbook, listName, true);
            var autoFilterExists = CheckExistAutoFilterAndShowData(worksheet);

            // The range covers the entire grid from A1, so column indexes within it equal sheet
            // column numbers. Select works because GetSheet has just activated the sheet.
            var range = worksheet.get_Range(worksheet.Cells[1, 1], worksheet.Cells[worksheet.Rows.Count, worksheet.Columns.Count]);
            range.Select();
            if (column.Contains(","))
            {
                var columns = column.Split(",");
                var columnIndexes = new object[columns.Length];
                for (var i = 0; i < columns.Length; i++)
                {
                    // GetCell needs a row, so "1" is appended: "C" becomes "C1", giving column 3
                    // with the row ignored.
                    var (columnIndex, _) = GetCell(columns[i] + "1");
                    columnIndexes[i] = columnIndex;
                }

                RemoveDuplicatesInRange(range, columnIndexes);
            }
            else if (column.Contains(":"))
            {
                var columns = column.Split(":");
                var (firstColumn, _) = GetCell(columns[0] + "1");
                var (lastColumn, _) = GetCell(columns[1] + "1");
                // "B:D" gives 2 and 4, so three slots holding 2, 3 and 4. A reversed span such as
                // "D:B" gives a negative length, and creating the array throws OverflowException.
                var arrayOfIndexes = new object[lastColumn - firstColumn + 1];
                var count = 0;
                for (var i = firstColumn; i <= lastColumn; i++)
                {
                    arrayOfIndexes[count] =i;
                    count++;
                }

                RemoveDuplicatesInRange(range, arrayOfIndexes);
            }
            else
            {
                var cell = GetCell(column + "1");
                // A single column index is passed straight to RemoveDuplicates rather than through
                // RemoveDuplicatesInRange, so its errors keep their original type.
                range.RemoveDuplicates(cell.Item1, Excel.XlYesNoGuess.xlNo);
            }

            if (autoFilterExists)
            {
                ApplyFilter(worksheet);
            }
        }

        /// <summary>
        /// The column indexes go in as an object array. Any failure is replaced by
        /// ArgumentException with a resource message, and the original exception is not kept as its
        /// inner exception.
        /// </summary>
        public static void RemoveDuplicatesInRange(Excel.Range data, object[] arrayOfIndexes)
        {
            try
            {
                data.RemoveDuplicates(arrayOfIndexes, Excel.XlYesNoGuess.xlNo);
            }
            catch
            {
                throw new ArgumentException(Resources.Exception_ExcelWrongData);
            }
        }

        /// <summary>
        /// Compares worksheet names ordinally, so "Data" does not match "data", and chart sheets
        /// are not included because only worksheets are listed. It throws on a read-only workbook,
        /// which makes every sheet method that calls it fail there as well.
        /// </summary>
        private static bool CheckForSheetExists(Excel.Application excel, string sheetName)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            // The raw application is wrapped because GetSheetsInWorbook takes the wrapper type.
            var sheets = GetSheetsInWorbook(new SerializableApplication(excel));
            foreach (string item in sheets)
            {
                if (string.Equals(item, sheetName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        public static void AddSheet(Excel.Application excel, string sheetName)
        {
            if (excel == null)
            {
                throw new ArgumentException(Resources.Exception_NullExcelApp);
            }
            if (String.IsNullOrWhiteSpace(sheetName))
            {
                throw new ArgumentException(Resources.Exception_SheetNameCanNotBeEmpty);
            }

            var sheets = excel.Application.ActiveWorkbook.Sheets;
            if (CheckForSheetExists(excel, sheetName))
            {
                throw new ArgumentException(Resources.Exception_SheetAlreadyExists);
            }

            // Passing sheets[1] as Before adds the new sheet in front of the first one, so it
            // becomes the first tab; it is then named and activated.
            var sheet = (Excel.Worksheet)sheets.Add(sheets[1], Type.Missing, Type.Missing, Type.Missing);
            sheet.Name = sheetName;
            sheet.Activate();
        }

        /// <summary>
        /// Protects a sheet, choosing what stays allowed from the flags in e. Every flag is negated
        /// before it is passed, so a flag set in e passes false: with e = Contents, cell contents
        /// are left unprotected and every other option is passed as true. Convert.ToBoolean on the
        /// masked enum is true for any nonzero value.
        /// </summary>
        public static void ProtectSheet(Excel.Application excel, string sheetName, SheetProtectionOptionsEnum e, string password)
        {
            if (excel == null)
            {
                throw new ArgumentException(Resources.Exception_NullExcelApp);
            }

            var workbook = excel.Application.ActiveWorkbook;
            // An empty sheetName skips the existence check, and GetSheet then takes the first
            // worksheet.
            if (!string.IsNullOrEmpty(sheetName))
            {
                if (!CheckForSheetExists(excel, sheetName))
                {
                    throw new ArgumentException(string.Format(Resources.Exception_SheetNotFound, sheetName));
                }
            }

            var excelSheet = GetSheet(workbook, sheetName, false);
            excelSheet.Protect(
                password,
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.DrawingObjects),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.Contents),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.Scenarios),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.UserInterfaceOnly),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowFormattingCells),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowFormattingColumns),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowFormattingRows),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowInsertingColumns),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowInsertingRows),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowInsertingHyperlinks),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowDeletingColumns),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowDeletingRows),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowSorting),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowFiltering),
                !Convert.ToBoolean(e & SheetProtectionOptionsEnum.AllowUsingPivotTables)
            );
        }

        public static void UnprotectSheet(Excel.Application excel, string password, string sheetName)
        {
            if (excel == null)
            {
                throw new ArgumentException(Resources.Exception_NullExcelApp);
            }
            // A password is required; a wrong password makes Unprotect throw from Excel.
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException(Resources.Exception_NoPassword);
            }
            if (!String.IsNullOrEmpty(sheetName))
            {
                if (!CheckForSheetExists(excel, sheetName))
                {
                    throw new ArgumentException(string.Format(Resources.Exception_SheetNotFound, sheetName));
                }
            }

            var workbook = excel.Application.ActiveWorkbook;
            // With an empty sheetName the first worksheet is unprotected.
            var excelsheet = GetSheet(workbook, sheetName, false);
            excelsheet.Unprotect(password);
        }

        public static void SetSheetOrder(SerializableApplication excel, string sheetName, int sheetIndex)
        {
            if (excel == null)
            {
                throw new ArgumentException(Resources.Exception_NullExcelApp);
            }
            if (String.IsNullOrWhiteSpace(sheetName))
            {
                throw new ArgumentException(Resources.Exception_SheetNameCanNotBeEmpty);
            }

            var book = excel.Application.ActiveWorkbook;
            // Sheets are numbered from 1, so index 0 is treated as 1, and both move the sheet to
            // the front.
            if (sheetIndex == 0)
            {
                sheetIndex++;
            }

            ((Excel.Worksheet)book.Worksheets[sheetName]).Move(book.Sheets[sheetIndex]);
        }

        /// <summary>
        /// Lists the worksheet names of the active workbook in collection order; chart sheets are
        /// not part of Worksheets.
        /// </summary>
        public static List<string> GetSheetsInWorbook(SerializableApplication excel)
        {
            var list = new List<string>();
            var sheets = excel.Application.ActiveWorkbook.Worksheets;
            foreach (Excel.Worksheet item in sheets)
            {
                list.Add(item.Name);
            }
            return list;
        }

        public static void CopySheet(Excel.Application excel, string sheetName, string newSheetName)
        {
            // The name checks and the default sheet choice below all act on the active workbook.
            var sheetsCount = excel.ActiveWorkbook.Worksheets.Count;
            if (String.IsNullOrEmpty(newSheetName))
            {
                throw new ArgumentException(Resources.Exception_NewSheetNameEmpty);
            }
            if (sheetsCount < 1)
            {
                throw new ArgumentException(Resources.Exception_NoSheetsInWorkbook);
            }
            if (String.IsNullOrEmpty(sheetName))
            {
                // An empty source name means the first worksheet.
                sheetName = ((Excel.Worksheet)excel.ActiveWorkbook.Worksheets[1]).Name;
            }
            if (!CheckForSheetExists(excel, sheetName))
            {
                throw new ArgumentException(string.Format(Resources.Exception_SheetNotFound, sheetName));
            }

            var sheet = (Excel.Worksheet)excel.ActiveWorkbook.Worksheets.get_Item(sheetName);
            // Passing the sheet as the After argument places the copy right behind the source, so
            // it sits at position sheet.Index + 1 and is found there to be renamed.
            sheet.Copy(Missing.Value, sheet);
            var newSheet = (Excel.Worksheet)excel.ActiveWorkbook.Worksheets.get_Item(sheet.Index + 1);
            newSheet.Name = newSheetName;
        }
        public static void CopySheetToOtherBook(Excel.Application excel, string destinationBookPath, string sheetName, string newSheetName)
        {
            // The source is captured before the destination is opened, because opening another
            // book makes it the active workbook.
            var sourceWorkbook = excel.ActiveWorkbook;
            if (String.IsNullOrEmpty(sheetName))
            {
                throw new ArgumentException(Resources.Exception_SheetNameEmpty);
            }
            if (String.IsNullOrEmpty(newSheetName))
            {
                throw new ArgumentException(Resources.Exception_NewSheetNameEmpty);
            }
            if (sourceWorkbook.Worksheets.Count < 1)
            {
                throw new ArgumentException(Resources.Exception_NoSheetsInWorkbook);
            }
            // The existence check runs while the source is still the active workbook.
            if (!CheckForSheetExists(excel, sheetName))
            {
                throw new ArgumentException(String.Format(Resources.Exception_SheetNotFound, sheetName));
            }

            // The destination opens in the same Excel instance; a relative path is resolved
            // against the process's current directory.
            var destinationBook = excel.Workbooks.Open(Path.GetFullPath(destinationBookPath));
            try
            {
                /*check if sheet with specified new name exists in destination book*/
                var sameNamedSheets = from e in destinationBook.Worksheets.OfType<Excel.Worksheet>()
                                      where e.Name == newSheetName
                                      select e;
                if (sameNamedSheets.Any())
                {
                    throw new ArgumentException(Resources.Exception_SheetAlreadyExists);
                }

                var srcSheet = (Excel.Worksheet)sourceWorkbook.Worksheets.get_Item(sheetName);
                int sheetsCount = destinationBook.Worksheets.Count;
                // The copy is placed after the last worksheet of the destination, so it lands at
                // position count + 1 and is renamed there.
                var destSheet = destinationBook.Worksheets[sheetsCount];
                srcSheet.Copy(Type.Missing, destSheet);
                Excel.Worksheet newSheet = (Excel.Worksheet)destinationBook.Worksheets[sheetsCount + 1];
                newSheet.Name = newSheetName;

                // Changes are saved explicitly, so closing without saving below loses nothing on
                // success, while on any error the destination is closed with its changes dropped.
                destinationBook.Save();
            }
            finally
            {
                destinationBook.Close(false);
            }
        }
        public static void RenameSheet(Excel.Application excel, string oldName, string newName)
        {
            if (excel == null)
            {
                throw new ArgumentException(Resources.Exception_NullExcelApp);
            }
            if (String.IsNullOrEmpty(newName))
            {
                throw new ArgumentException(Resources.Exception_SheetNameEmpty);
            }

            // Both checks below run on the active workbook: the old name must exist and the new
            // one must not, matched ordinally.
            var workbook = excel.Application.ActiveWorkbook;
            if (!CheckForSheetExists(excel, oldName))
            {
                throw new ArgumentException(string.Format(Resources.Exception_SheetNotFound, oldName));
            }
            if (CheckForSheetExists(excel, newName))
            {
                throw new ArgumentException(Resources.Exception_SheetAlreadyExists);
            }

            var excelsheet = GetSheet(workbook, oldName, false);
            excelsheet.Name = newName;
        }

        public static void RemoveSheet(Excel.Application excel, string sheetName)
        {
            if (excel == null)
            {
                throw new ArgumentException(Resources.Exception_NullExcelApp);
            }

            // With DisplayAlerts off, as Creating sets it, Delete runs without a confirmation
            // prompt.
            var workbook = excel.Application.ActiveWorkbook;

            if (!string.IsNullOrEmpty(sheetName))
            {
                if (!CheckForSheetExists(excel, sheetName))
                {
                    throw new ArgumentException(string.Format(Resources.Exception_SheetNotFound, sheetName));
                }
            }

            // An empty sheetName skips the check above and deletes the first worksheet.
            var excelsheet = GetSheet(workbook, sheetName, false);
            excelsheet.Delete();
        }

        /// <summary>
        /// Returns the sheet to work on and always activates it first. An empty name means the
        /// first worksheet, and a book without worksheets throws. A name is matched exactly; when
        /// no sheet matches, withCreate adds one as the first tab under that name, otherwise a
        /// plain Exception with the name is thrown.
        /// </summary>
        public static Excel.Worksheet GetSheet(Excel.Workbook book, string sheetName, bool withCreate)
        {
            if (String.IsNullOrWhiteSpace(sheetName))
            {
                if (book.Worksheets.Count > 0)
                {
                    var xlSheet = book.Worksheets[1] as Excel.Worksheet;
                    xlSheet.Activate();
                    // The sheet is fetched again after activating; both lookups return the first
                    // worksheet.
                    return book.Worksheets[1] as Excel.Worksheet;
                }
                else
                {
                    throw new Exception(Resources.Exception_NoSheetsInExcel);
                }
            }
            else
            {
                var matchingSheets = from e in book.Worksheets.OfType<Excel.Worksheet>()
                                     where e.Name == sheetName
                                     select e;
                // The name test uses ordinal equality, so a name that differs only in case is not
                // treated as a match here.
                if (matchingSheets.Any())
                {
                    var xlSheet = (Excel.Worksheet)book.Worksheets[sheetName];
                    xlSheet.Activate();
                    return (Excel.Worksheet)book.Worksheets[sheetName];
                }

                if (withCreate)
                {
                    var sheets = book.Sheets;
                    // A new sheet goes in front of the first one, the same placement AddSheet
                    // uses.
                    var newWorksheet = (Excel.Worksheet)sheets.Add(sheets[1], Type.Missing, Type.Missing, Type.Missing);
                    newWorksheet.Name = sheetName;
                    newWorksheet.Activate();
                    return newWorksheet;
                }

                throw new Exception(string.Format(Resources.Exception_SheetNotFound, sheetName));
            }
        }

        /// <summary>
        /// Reads the style of one cell. Only the first letter run and digit run of range are read,
        /// so "B2:D4" returns the style of B2.
        /// </summary>
        public static CellProperties GetCellStyle(SerializableApplication excel, string sheetName, string range)
        {
            if (excel == null)
            {
                throw new ArgumentException(Resources.Exception_NullExcelApp);
            }

            var excelSheet = GetSheet(excel.Application.ActiveWorkbook, sheetName, false);
            var (column, row) = GetCell(range);
            var cell = (Excel.Range)excelSheet.Cells[row, column];
            return ConvertToCellProperties(cell);
        }

        /// <summary>
        /// Returns the style of every cell in a single cell or a resolved range, keyed by relative
        /// address such as "B7".
        /// </summary>
        public static Dictionary<string, CellProperties> GetCellsRangeStyle(SerializableApplication excel,
            string sheetName, string range)
        {
            if (excel == null)
            {
                throw new ArgumentException(Resources.Exception_NullExcelApp);
            }

            var excelSheet = GetSheet(excel.Application.ActiveWorkbook, sheetName, false);
            Excel.Range xlRange = null;
            // The pattern "^\\D+\\d+$" accepts one cell such as "B7" or "$B$7" and rejects "B7:C9"
            // or a bare row number, which go to GetRange with the trimmed used range.
            if (Regex.IsMatch(range, "^\\D+\\d+$")) // one cell get
            {
                var (column, row) = GetCell(range);
                xlRange = (Excel.Range)excelSheet.Cells[row, column];
            }
            else
            {
                xlRange = GetRange(range, excelSheet, true);
            }

            var propertiesAddresses = new ConcurrentDictionary<string, CellProperties>();
            // The nested loops run over 1-based row and column indexes, so the exclusive upper
            // bound is Count + 1. Cells are read in parallel, hence the concurrent dictionary;
            // each address is distinct, so TryAdd never meets a duplicate key.
            Parallel.For(1, xlRange.Rows.Count + 1,
                i =>
                {
                    Parallel.For(1, xlRange.Columns.Count + 1, q =>
                    {
                        var rng = (Excel.Range)xlRange[i, q];
                        var properties = ConvertToCellProperties(rng);
                        // get_Address(false, false, xlA1) gives the address without '$' signs,
                        // such as "B7".
                        propertiesAddresses.TryAdd(rng.get_Address(false, false, Excel.XlReferenceStyle.xlA1), properties);
                    });
                }
            );

            // Parallel insertion leaves no set order, so the entries are ordered with
            // CellAddressNameComparer before the dictionary is built.
            var orderedProperties = propertiesAddresses.OrderBy(x => x.Key, new CellAddressNameComparer());
            return orderedProperties.ToDictionary(keySelector: pair => pair.Key, elementSelector: pair => pair.Value);
        }

        /// <summary>
        /// Applies a CellProperties to a single cell or a resolved range, then converts text that
        /// looks numeric under the new number format into numbers.
        /// </summary>
        public static void SetRangeStyle(SerializableApplication excel, string sheetName, string range, CellProperties cellProperties)
        {
            if (excel == null)
            {
                throw new ArgumentException(Resources.Exception_NullExcelApp);
            }

            var excelSheet = GetSheet(excel.Application.ActiveWorkbook, sheetName, false);
            Excel.Range xlRange = null;
            if (Regex.IsMatch(range, "^\\D+\\d+$"))
            {
                // A single address goes straight to get_Range; any other form is resolved by
                // GetRange over the trimmed used range.
                xlRange = excelSheet.get_Range(range);
            }
            else
            {
                xlRange = GetRange(range, excelSheet, true);
            }

            SetCellsRangeStyle(xlRange, cellProperties);
            // The conversion runs after the format is set, so it tests the new NumberFormatLocal
            // of each cell.
            ChangeValueToNumberFormat(xlRange);
        }

        /// <summary>
        /// Change number format in all cells to right when value is number and number format contains: '#', '%', '0.', '0,';
        /// </summary>
        /// <param name="xlRange"></param>
        private static void ChangeValueToNumberFormat(Excel.Range xlRange)
        {
            // A cell holding the text "12.5" under the format "0.00" is parsed with the current
            // culture and written back as the number 12.5; text that does not parse stays as it
            // is. Empty cells are skipped.
            foreach (Excel.Range item in xlRange.Cells)
            {
                var numberFormat = (string)item.NumberFormatLocal;
                if (item.Value2 != null)
                {
                    if (numberFormat.Contains('#') || numberFormat.Contains('%') || numberFormat.Contains("0.") || numberFormat.Contains("0,"))
                    {
                        if (double.TryParse(item.Value2.ToString(), out var doubleValue))
                        {
                            item.Value2 = doubleValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the line style of the left, right, top and bottom edges; color and weight are read
        /// only when the style is not LeaveUnchange. Colors come from Excel's OLE value through
        /// ColorTranslator.FromOle.
        /// </summary>
        private static void CreateBorders(Excel.Range range, CellProperties cellProperties)
        {
            cellProperties.CellBorders.LeftBorder = new Border
            {
                BorderStyle = ConvertToBorderStyleType((Excel.XlLineStyle)range.Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle)
            };
            if (cellProperties.CellBorders.LeftBorder.BorderStyle != BorderStyle.LeaveUnchange)
            {
                cellProperties.CellBorders.LeftBorder.BorderColor =
                    ColorTranslator.FromOle(
                        Convert.ToInt32(
                            range
                                .Borders[Excel.XlBordersIndex.xlEdgeLeft]
                                .Color));
                cellProperties.CellBorders.LeftBorder.BorderWeight =
                    ConvertToBorderWeightType(
                        (Excel.XlBorderWeight)range
                            .Borders[Excel.XlBordersIndex.xlEdgeLeft]
                            .Weight);
            }

            cellProperties.CellBorders.RightBorder = new Border
            {
                BorderStyle = ConvertToBorderStyleType((Excel.XlLineStyle)range.Borders[Excel.XlBordersIndex.xlEdgeRight].LineStyle)
            };
            if (cellProperties.CellBorders.RightBorder.BorderStyle != BorderStyle.LeaveUnchange)
            {
                cellProperties.CellBorders.RightBorder.BorderColor = ColorTranslator.FromOle(Convert.ToInt32(range.Borders[Excel.XlBordersIndex.xlEdgeRight].Color));
                cellProperties.CellBorders.RightBorder.BorderWeight = ConvertToBorderWeightType((Excel.XlBorderWeight)range.Borders[Excel.XlBordersIndex.xlEdgeRight].Weight);
            }

            cellProperties.CellBorders.TopBorder = new Border
            {
                BorderStyle = ConvertToBorderStyleType((Excel.XlLineStyle)range.Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle)
            };
            if (cellProperties.CellBorders.TopBorder.BorderStyle != BorderStyle.LeaveUnchange)
            {
                cellProperties.CellBorders.TopBorder.BorderColor = ColorTranslator.FromOle(Convert.ToInt32(range.Borders[Excel.XlBordersIndex.xlEdgeTop].Color));
                cellProperties.CellBorders.TopBorder.BorderWeight = ConvertToBorderWeightType((Excel.XlBorderWeight)range.Borders[Excel.XlBordersIndex.xlEdgeTop].Weight);
            }

            cellProperties.CellBorders.BottomBorder = new Border
            {
                BorderStyle = ConvertToBorderStyleType((Excel.XlLineStyle)range.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle)
            };
            if (cellProperties.CellBorders.BottomBorder.BorderStyle != BorderStyle.LeaveUnchange)
            {
                cellProperties.CellBorders.BottomBorder.BorderColor = ColorTranslator.FromOle(Convert.ToInt32(range.Borders[Excel.XlBordersIndex.xlEdgeBottom].Color));
                cellProperties.CellBorders.BottomBorder.BorderWeight = ConvertToBorderWeightType((Excel.XlBorderWeight)range.Borders[Excel.XlBordersIndex.xlEdgeBottom].Weight);
            }

        }

        /// <summary>
        /// Applies every property that is set: BoolWithUnchange and enum fields marked
        /// LeaveUnchange, and null colors, fonts or borders, leave the range as it is. The number
        /// format is applied last.
        /// </summary>
        private static void SetCellsRangeStyle(Excel.Range xlRange, CellProperties cellProperties)
        {
            if (cellProperties.ShrinkToFit != BoolWithUnchange.LeaveUnchange)
            {
                xlRange.ShrinkToFit = CellProperties.ConvertToBool(cellProperties.ShrinkToFit);
            }

            SetBorders(xlRange, cellProperties);
            if (cellProperties.IsLocked != BoolWithUnchange.LeaveUnchange)
            {
               xlRange.Locked = CellProperties.ConvertToBool(cellProperties.IsLocked);
            }

            if (cellProperties.WrapText != BoolWithUnchange.LeaveUnchange)
            {
                xlRange.WrapText = CellProperties.ConvertToBool(cellProperties.WrapText);
            }
            // A null indent or rotation writes the range's current value back, so the property
            // stays the same.
            xlRange.IndentLevel = cellProperties.Indention ?? xlRange.IndentLevel;
            xlRange.Orientation = cellProperties.Rotation ?? xlRange.Orientation;

            if (cellProperties.HorizontalAlignment != HorizontalAlignment.LeaveUnchange)
            {
                xlRange.HorizontalAlignment = ConvertFromHorizontalAlignment(cellProperties.HorizontalAlignment);
            }

            if (cellProperties.VerticalAlignment != VerticalAlignment.LeaveUnchange)
            {
                xlRange.VerticalAlignment = ConvertFromVerticalAlignment(cellProperties.VerticalAlignment);
            }

            if (cellProperties.ForegroundColor != null)
            {
                var color = ColorTranslator.ToOle(cellProperties.ForegroundColor.Value);
                // A white foreground (16777215 as an OLE color) is stored as no fill rather than a
                // white fill.
                if (color == 16777215)
                {
                    xlRange.Interior.ColorIndex = -4142; // set backround color No color
                }
                else
                {
                    xlRange.Interior.Color = color;
                }
            }
            if (cellProperties.FontExcel != null)
            {
                SetFont(xlRange, cellProperties.FontExcel);
            }

            SetNumberFormat(xlRange, cellProperties);
        }

        private static void SetNumberFormat(Excel.Range range, ExcelCellProperties.CellProperties properties)
        {
            // An empty format string falls back to the enum choice; enum values not listed leave
            // the format unchanged.
            if (String.IsNullOrEmpty(properties.NumberFormat))
            {
                switch (properties.NumberFormatEnum)
                {
                    case NumberFormat.General:
                        range.NumberFormat = "General";
                        break;
                    case NumberFormat.Number:
                        // NumberFormat takes English format codes: a comma groups thousands and a
                        // point is the decimal mark. The date pattern follows the current culture.
                        range.NumberFormat = "#,##0.00";
                        break;
                    case NumberFormat.DateTime:
                        // The date format follows the short date pattern of the current culture,
                        // so it differs between machines.
                        range.NumberFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                        break;
                    case NumberFormat.Time:
                        range.NumberFormat = "hh:mm:ss";
                        break;
                    case NumberFormat.Percentage:
                        range.NumberFormat = "0.00%";
                        break;
                    case NumberFormat.Fraction:
                        range.NumberFormat = "# ?/?";
                        break;
                    case NumberFormat.Text:
                        range.NumberFormat = "@";
                        break;
                }
            }
            else
            {
                // The two-digit year pattern is widened to four digits; any other string is passed
                // through as written.
                if (properties.NumberFormat == "m/d/yy") //due to set correct from UiPath Excel activities 
                {
                    range.NumberFormat = "m/d/yyyy";
                }
                else
                {
                    range.NumberFormat = properties.NumberFormat;
                }
            }
        }

        private static void SetFont(Excel.Range xlRange, FontExcel font)
        {
            // An OLE value of 0, which is what black converts to, leaves the font color as it is.
            if (font.TextColor != null)
            {
                var textColor = ColorTranslator.ToOle((Color)font.TextColor);
                if (textColor != 0) xlRange.Font.Color = textColor;
            }

            if (font.FontHeight != null)
            {
                // A size, name, bold, italic, strikethrough or underline setting is written only
                // when given.
                xlRange.Font.Size = font.FontHeight;
            }

            if (!String.IsNullOrEmpty(font.FontName))
            {
                xlRange.Font.Name = font.FontName;
            }

            if (font.IsBold != BoolWithUnchange.LeaveUnchange)
            {
                xlRange.Font.Bold = CellProperties.ConvertToBool(font.IsBold);
            }

            if (font.IsItalic != BoolWithUnchange.LeaveUnchange)
            {
                xlRange.Font.Italic = CellProperties.ConvertToBool(font.IsItalic);
            }

            if (font.IsStrikeout != BoolWithUnchange.LeaveUnchange)
            {
                xlRange.Font.Strikethrough = CellProperties.ConvertToBool(font.IsStrikeout);
            }

            if (font.Underline != FontUnderlineType.LeaveUnchange)
            {
                xlRange.Font.Underline = ConvertFromFontUnderlineType(font.Underline);
            }
        }

        /// <summary>
        /// For each edge with a Border object: the weight is set unless LeaveUnchange, then the
        /// color, then the line style unless LeaveUnchange. Edges without a Border object are left
        /// untouched.
        /// </summary>
        private static void SetBorders(Excel.Range xlRange, CellProperties cellProperties)
        {
            CellBorders borders = cellProperties.CellBorders;
            if (borders.LeftBorder != null)
            {
                if (borders.LeftBorder.BorderWeight != BorderWeight.LeaveUnchange)
                {
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeLeft].Weight =
                        ConvertFromBorderWeightType(borders.LeftBorder.BorderWeight);
                }

                BorderColorFromColor(
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeLeft],
                    borders.LeftBorder);

                if (borders.LeftBorder.BorderStyle != BorderStyle.LeaveUnchange)
                {
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle =
                        ConvertFromBorderStyleType(borders.LeftBorder.BorderStyle);
                }
            }

            if (borders.RightBorder != null)
            {
                if (borders.RightBorder.BorderWeight != BorderWeight.LeaveUnchange)
                {
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeRight].Weight =
                        ConvertFromBorderWeightType(borders.RightBorder.BorderWeight);
                }

                BorderColorFromColor(
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeRight],
                    borders.RightBorder);

                if (borders.RightBorder.BorderStyle != BorderStyle.LeaveUnchange)
                {
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeRight].LineStyle =
                        ConvertFromBorderStyleType(borders.RightBorder.BorderStyle);
                }
            }

            if (borders.TopBorder != null)
            {
                if (borders.TopBorder.BorderWeight != BorderWeight.LeaveUnchange)
                {
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeTop].Weight =
                        ConvertFromBorderWeightType(borders.TopBorder.BorderWeight);
                }

                BorderColorFromColor(
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeTop],
                    borders.TopBorder);

                if (borders.TopBorder.BorderStyle != BorderStyle.LeaveUnchange)
                {
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle =
                        ConvertFromBorderStyleType(borders.TopBorder.BorderStyle);
                }
            }

            if (borders.BottomBorder != null)
            {
                if (borders.BottomBorder.BorderWeight != BorderWeight.LeaveUnchange)
                {
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeBottom].Weight =
                        ConvertFromBorderWeightType(borders.BottomBorder.BorderWeight);
                }

                BorderColorFromColor(
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeBottom],
                    borders.BottomBorder);

                if (borders.BottomBorder.BorderStyle != BorderStyle.LeaveUnchange)
                {
                    xlRange.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle =
                        ConvertFromBorderStyleType(borders.BottomBorder.BorderStyle);
                }
            }

        }

        /// <summary>
        /// A null BorderColor writes the current color back, so it stays the same; if the
        /// assignment fails, the color falls back to black.
        /// </summary>
        private static void BorderColorFromColor(Excel.Border border, Border borderProperty)
        {
            try
            {
                border.Color = borderProperty.BorderColor != null ? borderProperty.BorderColor : border.Color;
            }
            catch
            {
                border.Color = Color.Black.ToArgb();
            }
        }

        /// <summary>
        /// Reads the style of a cell into a new CellProperties, through casts that expect one value
        /// per property. Used per cell by GetCellStyle and GetCellsRangeStyle. Only Bold handles
        /// DBNull, reading it as False.
        /// </summary>
        public static CellProperties ConvertToCellProperties(Excel.Range range)
        {
            var cellProperties = new CellProperties();
            cellProperties.NumberFormat = (string)range.NumberFormat;
            cellProperties.ShrinkToFit =
                CellProperties.ConvertFromBool((bool)range.ShrinkToFit);
            cellProperties.IsLocked =
                CellProperties.ConvertFromBool((bool)range.Locked);
            cellProperties.HorizontalAlignment =
                ConvertToHorizontalAlignment((Excel.XlHAlign)range.HorizontalAlignment);
            cellProperties.WrapText =
                CellProperties.ConvertFromBool((bool)range.WrapText);
            cellProperties.VerticalAlignment =
                ConvertToVerticalAlignment((Excel.XlVAlign)range.VerticalAlignment);
            cellProperties.Indention = Convert.ToInt16(range.IndentLevel);
            cellProperties.Rotation = Convert.ToInt16(range.Orientation);
            CreateBorders(range, cellProperties);
            // Colors arrive as OLE integers and are turned into Color through
            // ColorTranslator.FromOle; a cell without fill reads as white, matching the
            // white-as-no-fill rule in SetCellsRangeStyle.
            cellProperties.ForegroundColor = ColorTranslator.FromOle(
                    Convert.ToInt32(
                        range.Interior.Color));
            var font = range.Font;
            cellProperties.FontExcel = new FontExcel
            {
                FontHeight = (double)font.Size,
                FontName = (string)font.Name,
                IsBold = font.Bold is DBNull ? BoolWithUnchange.False : CellProperties.ConvertFromBool((bool)font.Bold),
                IsItalic = CellProperties.ConvertFromBool((bool)font.Italic),
                IsStrikeout = CellProperties.ConvertFromBool((bool)font.Strikethrough),
                Underline =
                    ConvertToFontUnderlineType(
                        (Excel.XlUnderlineStyle)font.Underline),
                TextColor =
                    ColorTranslator.FromOle(
                        Convert.ToInt32(
                            range.Font.Color))

            };
            return cellProperties;
        }

        /// <summary>
        /// Maps Excel's vertical alignment to the model enum; any value not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static VerticalAlignment ConvertToVerticalAlignment(Excel.XlVAlign verticalAligment)
        {
            switch (verticalAligment)
            {
                case Excel.XlVAlign.xlVAlignBottom:
                    return VerticalAlignment.VAlignBottom;
                case Excel.XlVAlign.xlVAlignCenter:
                    return VerticalAlignment.VAlignCenter;
                case Excel.XlVAlign.xlVAlignDistributed:
                    return VerticalAlignment.VAlignDistributed;
                case Excel.XlVAlign.xlVAlignJustify:
                    return VerticalAlignment.VAlignJustify;
                case Excel.XlVAlign.xlVAlignTop:
                    return VerticalAlignment.VAlignTop;
            }
            throw new ArgumentOutOfRangeException("verticalAligment");
        }

        /// <summary>
        /// Maps each Excel horizontal alignment to its model value; an unlisted value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static HorizontalAlignment ConvertToHorizontalAlignment(Excel.XlHAlign horizontalAlignment)
        {
            switch (horizontalAlignment)
            {
                case Excel.XlHAlign.xlHAlignCenter:
                    return HorizontalAlignment.Center;
                case Excel.XlHAlign.xlHAlignCenterAcrossSelection:
                    return HorizontalAlignment.CenterSelection;
                case Excel.XlHAlign.xlHAlignRight:
                    return HorizontalAlignment.Right;
                case Excel.XlHAlign.xlHAlignGeneral:
                    return HorizontalAlignment.General;
                case Excel.XlHAlign.xlHAlignDistributed:
                    return HorizontalAlignment.Distributed;
                case Excel.XlHAlign.xlHAlignFill:
                    return HorizontalAlignment.Fill;
                case Excel.XlHAlign.xlHAlignJustify:
                    return HorizontalAlignment.Justify;
                case Excel.XlHAlign.xlHAlignLeft:
                    return HorizontalAlignment.Left;
            }
            throw new ArgumentOutOfRangeException("horizontalAlignment");
        }

        /// <summary>
        /// Maps Excel underline styles to the model; an unlisted style throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static FontUnderlineType ConvertToFontUnderlineType(Excel.XlUnderlineStyle fontUnderlineType)
        {
            switch (fontUnderlineType)
            {
                case Excel.XlUnderlineStyle.xlUnderlineStyleDouble:
                    return FontUnderlineType.Double;
                case Excel.XlUnderlineStyle.xlUnderlineStyleDoubleAccounting:
                    return FontUnderlineType.DoubleAccounting;
                case Excel.XlUnderlineStyle.xlUnderlineStyleSingleAccounting:
                    return FontUnderlineType.SingleAccounting;
                case Excel.XlUnderlineStyle.xlUnderlineStyleNone:
                    return FontUnderlineType.None;
                case Excel.XlUnderlineStyle.xlUnderlineStyleSingle:
                    return FontUnderlineType.Single;
            }
            throw new ArgumentOutOfRangeException("fontUnderlineType");
        }

        /// <summary>
        /// Maps the four Excel border weights to the model; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static BorderWeight ConvertToBorderWeightType(Excel.XlBorderWeight borderWeight)
        {
            switch (borderWeight)
            {
                case Excel.XlBorderWeight.xlThin:
                    return BorderWeight.Thin;
                case Excel.XlBorderWeight.xlThick:
                    return BorderWeight.Thick;
                case Excel.XlBorderWeight.xlHairline:
                    return BorderWeight.Hairline;
                case Excel.XlBorderWeight.xlMedium:
                    return BorderWeight.Medium;
            }
            throw new ArgumentOutOfRangeException("borderWeight");
        }

        /// <summary>
        /// Inverse of ConvertFromBorderStyleType, pair for pair, so a style read from a cell and
        /// written back gives the same Excel line style: xlDashDotDot reads as Thin and Thin writes
        /// as xlDashDotDot.
        /// </summary>
        private static BorderStyle ConvertToBorderStyleType(Excel.XlLineStyle borderStyle)
        {
            switch (borderStyle)
            {
                case Excel.XlLineStyle.xlContinuous:
                    return BorderStyle.Continuous;
                case Excel.XlLineStyle.xlDash:
                    return BorderStyle.Dash;
                case Excel.XlLineStyle.xlDashDot:
                    return BorderStyle.SlantedDot;
                case Excel.XlLineStyle.xlDashDotDot:
                    return BorderStyle.Thin;
                case Excel.XlLineStyle.xlDot:
                    return BorderStyle.Dot;
                case Excel.XlLineStyle.xlDouble:
                    return BorderStyle.Double;
                case Excel.XlLineStyle.xlLineStyleNone:
                    return BorderStyle.None;
                case Excel.XlLineStyle.xlSlantDashDot:
                    return BorderStyle.SlantedDash;
            }
            throw new ArgumentOutOfRangeException("borderStyle");
        }

        /// <summary>
        /// Inverse of ConvertToVerticalAlignment; LeaveUnchange and any other value throw, so
        /// callers check LeaveUnchange first.
        /// </summary>
        private static Excel.XlVAlign ConvertFromVerticalAlignment(VerticalAlignment verticalAligment)
        {
            switch (verticalAligment)
            {
                case VerticalAlignment.VAlignBottom:
                    return Excel.XlVAlign.xlVAlignBottom;
                case VerticalAlignment.VAlignCenter:
                    return Excel.XlVAlign.xlVAlignCenter;
                case VerticalAlignment.VAlignDistributed:
                    return Excel.XlVAlign.xlVAlignDistributed;
                case VerticalAlignment.VAlignJustify:
                    return Excel.XlVAlign.xlVAlignJustify;
                case VerticalAlignment.VAlignTop:
                    return Excel.XlVAlign.xlVAlignTop;
                default:
                    throw new ArgumentOutOfRangeException("verticalAligment");
            }
        }

        /// <summary>
        /// Inverse of ConvertToHorizontalAlignment; LeaveUnchange throws, which SetCellsRangeStyle
        /// avoids by checking it first.
        /// </summary>
        private static Excel.XlHAlign ConvertFromHorizontalAlignment(HorizontalAlignment horizontalAlignment)
        {
            switch (horizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    return Excel.XlHAlign.xlHAlignCenter;
                case HorizontalAlignment.CenterSelection:
                    return Excel.XlHAlign.xlHAlignCenterAcrossSelection;
                case HorizontalAlignment.Left:
                    return Excel.XlHAlign.xlHAlignLeft;
                case HorizontalAlignment.Right:
                    return Excel.XlHAlign.xlHAlignRight;
                case HorizontalAlignment.General:
                    return Excel.XlHAlign.xlHAlignGeneral;
                case HorizontalAlignment.Distributed:
                    return Excel.XlHAlign.xlHAlignDistributed;
                case HorizontalAlignment.Fill:
                    return Excel.XlHAlign.xlHAlignFill;
                case HorizontalAlignment.Justify:
                    return Excel.XlHAlign.xlHAlignJustify;
                default:
                    throw new ArgumentOutOfRangeException("horizontalAlignment");
            }
        }

        /// <summary>
        /// Inverse of ConvertToFontUnderlineType; SetFont filters out LeaveUnchange before calling.
        /// </summary>
        private static Excel.XlUnderlineStyle ConvertFromFontUnderlineType(FontUnderlineType fontUnderlineType)
        {
            switch (fontUnderlineType)
            {
                case FontUnderlineType.Double:
                    return Excel.XlUnderlineStyle.xlUnderlineStyleDouble;
                case FontUnderlineType.Single:
                    return Excel.XlUnderlineStyle.xlUnderlineStyleSingle;
                case FontUnderlineType.None:
                    return Excel.XlUnderlineStyle.xlUnderlineStyleNone;
                case FontUnderlineType.SingleAccounting:
                    return Excel.XlUnderlineStyle.xlUnderlineStyleSingleAccounting;
                case FontUnderlineType.DoubleAccounting:
                    return Excel.XlUnderlineStyle.xlUnderlineStyleDoubleAccounting;
                default:
                    throw new ArgumentOutOfRangeException("fontUnderlineType");
            }
        }

        /// <summary>
        /// Inverse of ConvertToBorderWeightType; SetBorders filters out LeaveUnchange before
        /// calling.
        /// </summary>
        private static Excel.XlBorderWeight ConvertFromBorderWeightType(BorderWeight borderWeight)
        {
            switch (borderWeight)
            {
                case BorderWeight.Hairline:
                    return Excel.XlBorderWeight.xlHairline;
                case BorderWeight.Medium:
                    return Excel.XlBorderWeight.xlMedium;
                case BorderWeight.Thick:
                    return Excel.XlBorderWeight.xlThick;
                case BorderWeight.Thin:
                    return Excel.XlBorderWeight.xlThin;
                default:
                    throw new ArgumentOutOfRangeException("borderWeight");
            }
        }

        private static Excel.XlLineStyle ConvertFromBorderStyleType(BorderStyle borderStyle)
        {
            switch (borderStyle)
            {
                case BorderStyle.Continuous:
                    return Excel.XlLineStyle.xlContinuous;
                case BorderStyle.Dash:
                    return Excel.XlLineStyle.xlDash;
                case BorderStyle.Dot:
                    return Excel.XlLineStyle.xlDot;
                case BorderStyle.Double:
                    return Excel.XlLineStyle.xlDouble;
                case BorderStyle.SlantedDot:
                    return Excel.XlLineStyle.xlDashDot;
                case BorderStyle.Thin:
                    return Excel.XlLineStyle.xlDashDotDot;
                case BorderStyle.None:
                    return Excel.XlLineStyle.xlLineStyleNone;
                case BorderStyle.SlantedDash:
                    return Excel.XlLineStyle.xlSlantDashDot;
                default:
                    throw new ArgumentOutOfRangeException("borderStyle");
            }
        }

        /// <summary>
        /// Starts a new Excel process, opens the file when it exists or creates and saves a new
        /// workbook at that path, and returns the application with that workbook active. The
        /// FileInfo is kept in the static _fileInfo.
        /// </summary>
        public static Excel.Application Creating(bool visible, FileInfo fileinfo, bool readOnly, string password)
        {
            _fileInfo = fileinfo;
            var excel = new Excel.ApplicationClass();

            excel.Application.Visible = visible;
            // Turning alerts off keeps prompts such as overwrite confirmations from blocking the
            // automation.
            excel.Application.DisplayAlerts = false;
            if (File.Exists(_fileInfo.FullName))
            {
                try
                {
                    // Positional arguments: the file name, then read-only and password in the
                    // third and fifth places; the rest keep Excel's defaults.
                    excel.Application.Workbooks.Open(_fileInfo.FullName, Type.Missing, readOnly, Type.Missing, password, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                catch
                {
                    // The instance started above is ended, so no hidden Excel stays running.
                    excel.Application.Quit();
                    throw;
                }
            }
            else
            {
                // A new workbook is saved at once so the file exists on disk; it stays open as the
                // active workbook.
                excel.Application.Workbooks.Add().SaveAs(_fileInfo.FullName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }

            return excel;
        }

        /// <summary>
        /// Runs a macro by name with up to 30 arguments and returns its result and any exception as
        /// a pair, instead of throwing. Only the read-only check and an argument list of more than
        /// 30 items throw, because they happen before the try block.
        /// </summary>
        public static (object result, Exception resultException) RunMacrosInBook(SerializableApplication excel, string listName, string MacrosName, object[] par, CancellationToken cancellationToken)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }
            var excelWorkbook = excel.Application.ActiveWorkbook;
            var workSheet = GetSheet(excelWorkbook, listName, true);
            // Application.Run takes the macro name plus up to 30 arguments. Unused slots are
            // filled with Missing.Value so the macro receives only the supplied ones; a par longer
            // than 30 makes CopyTo throw ArgumentException.
            var macroArg = new object[30];
            var count = par.Length;
            par.CopyTo(macroArg, 0);
            for (; count < 30; count++)
            {
                macroArg[count] = Missing.Value;
            }

            object result = null;
            Exception resultException = null;

            try
            {
                
                // With the cancellation feature on, the call runs on the thread pool and the wait
                // observes the token. A cancelled wait throws OperationCanceledException, and a
                // macro failure arrives wrapped in AggregateException, since Task.Wait wraps it;
                // both are caught below and returned.
                if (RpaFeatureManager.Default.IsEnabled(Features.CancelLongRunningActivityInteropExcel))
                {
                    Task.Run(() => result = workSheet.Application.Run(MacrosName,
                        macroArg[0], macroArg[1], macroArg[2], macroArg[3],
                        macroArg[4], macroArg[5], macroArg[6],
                        macroArg[7], macroArg[8], macroArg[9],
                        macroArg[10], macroArg[11], macroArg[12],
                        macroArg[13], macroArg[14], macroArg[15],
                        macroArg[16], macroArg[17], macroArg[18],
                        macroArg[19], macroArg[20], macroArg[21],
                        macroArg[22], macroArg[23], macroArg[24],
                        macroArg[25], macroArg[26], macroArg[27],
                        macroArg[28], macroArg[29])).Wait(cancellationToken);
                }
                else
                {
                    // Without the feature, the macro runs directly on the calling thread, and its
                    // exception is returned unwrapped.
                    result = workSheet.Application.Run(MacrosName,
                        macroArg[0], macroArg[1], macroArg[2], macroArg[3],
                        macroArg[4], macroArg[5], macroArg[6],
                        macroArg[7], macroArg[8], macroArg[9],
                        macroArg[10], macroArg[11], macroArg[12],
                        macroArg[13], macroArg[14], macroArg[15],
                        macroArg[16], macroArg[17], macroArg[18],
                        macroArg[19], macroArg[20], macroArg[21],
                        macroArg[22], macroArg[23], macroArg[24],
                        macroArg[25], macroArg[26], macroArg[27],
                        macroArg[28], macroArg[29]);
                }
                
            }
            catch (System.Exception exception)
            {
                // Every exception is returned in the tuple, so callers must check resultException
                // rather than rely on a throw.
                resultException = exception;
            }

            return (result, resultException);
        }

        /// <summary>
        /// Adds a new standard VBA module to the active workbook, fills it from a file or from
        /// text, finds the macro name and runs it through RunMacrosInBook. Reading VBProject needs
        /// Excel to allow programmatic access to the VBA project, otherwise the call throws.
        /// </summary>
        public static (object result, Exception resultException) CreateThenRunMacros(SerializableApplication excel, string listName, string macroInfo, object[] par, bool isFile, CancellationToken cancellationToken)
        {
            if (excel.Application.ActiveWorkbook.ReadOnly)
            {
                throw new InvalidOperationException(Resources.Exception_ReadOnlyModeEnabled);
            }

            var project = excel.Application.ActiveWorkbook.VBProject;
            // A new module is added on every call, and nothing here removes it after the run.
            var moduleVBA = (Microsoft.Vbe.Interop.VBComponent)project.VBComponents.Add(Microsoft.Vbe.Interop.vbext_ComponentType.vbext_ct_StdModule);
            var macroName = "";
            if (isFile)
            {
                // The file is loaded into the module and its whole text is read back, so the name
                // can be taken from the first Sub or Function header.
                moduleVBA.CodeModule.AddFromFile(Path.GetFullPath(macroInfo));
                var moduleCode = moduleVBA.CodeModule.get_Lines(1, moduleVBA.CodeModule.CountOfLines);
                if (_macroNameRegex.Value.IsMatch(moduleCode))
                {
                    // The first header found names the macro; further procedures in the module are
                    // not run directly.
                    macroName = _macroNameRegex.Value.Match(moduleCode).Value.Trim();
                }
                else // if not found - not macros
                {
                    throw new ArgumentException(Resources.Exception_NoSheetsInExcel);
                }
            }
            else
            {
                // Text that already holds a Sub or Function header is added as written, and its
                // first procedure name is used.
                if (_macroNameRegex.Value.IsMatch(macroInfo))
                {
                    macroName = _macroNameRegex.Value.Match(macroInfo).Value.Trim();
                    moduleVBA.CodeModule.AddFromString(macroInfo);
                }
                else
                {
                    // Text without a header is taken as a body and wrapped: "Range(\"A1\").Value =
                    // 1" becomes a Sub named macroName around that line.
                    macroName = "macroName";
                    moduleVBA.CodeModule.AddFromString($"Sub {macroName} ()  {Environment.NewLine + macroInfo + Environment.NewLine} End Sub");
                }
            }
            
            // The read-only check in RunMacrosInBook repeats the one above, and the target sheet
            // is created when missing.
            return RunMacrosInBook(excel, listName, macroName, par, cancellationToken);
        }

        #endregion
    }
}

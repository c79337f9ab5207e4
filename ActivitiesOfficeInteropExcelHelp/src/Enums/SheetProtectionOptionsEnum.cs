/*
 * Options of a sheet protection, combined with bitwise or; each option holds its own bit, from 1
 * up to 1 << 14.
 */
using System;

namespace Activities.Office.InteropExcel.Enums
{
    /// <summary>
    /// The options of a sheet protection, one bit each.
    /// </summary>
    [Flags]
    public enum SheetProtectionOptionsEnum
    {
        /// <summary>
        /// HasFlag(None) is true for every value, so test None by equality.
        /// </summary>
        None = 0,
        DrawingObjects = 1,
        Contents = 1 << 1,
        Scenarios = 1 << 2,
        UserInterfaceOnly = 1 << 3,
        AllowFormattingCells = 1 << 4,
        AllowFormattingColumns = 1 << 5,
        AllowFormattingRows = 1 << 6,
        AllowInsertingColumns = 1 << 7,
        AllowInsertingRows = 1 << 8,
        AllowInsertingHyperlinks = 1 << 9,
        AllowDeletingColumns = 1 << 10,
        AllowDeletingRows = 1 << 11,
        AllowSorting = 1 << 12,
        AllowFiltering = 1 << 13,
        AllowUsingPivotTables = 1 << 14
    }
}

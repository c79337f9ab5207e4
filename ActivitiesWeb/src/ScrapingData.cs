/*
 * Reads tabular data from the current browser page into a DataTable that later steps receive
 * through Result. Option 0 finds the table by the XPath value and waits for it up to
 * SearchTableTimeout seconds. Any other option ID hands the XmlString value to the browser
 * instead. Both paths pass the next-page locator, its timeout, the row cap and the pause and
 * cancel hooks to Browser.ScrapeDataFromPage, which does the scraping. Afterwards the first row
 * can be turned into column names through CreateColumnName, which keeps each name unique.
 */
using Activities.Web.Properties;
using BR.Core.Attributes;
using BR.Enums;
using System;
using System.Data;
using System.Linq;
using System.Threading;
using Web.Core;
using Web.Core.VisualProvider;

namespace Activities.Web
{
    /// <summary>
    /// The two entries of the option list match optionID 0 and 1 as used in Execute and
    /// GetRepresentation.
    /// </summary>
    [LocalizableScreenName(nameof(Resources.ScrapingData_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.ScrapingData_Description), typeof(Resources))]
    [LocalizableOptionList(typeof(Resources), nameof(Resources.ScrapingData_Option0), nameof(Resources.ScrapingData_Option1))]
    [LocalizableOptionsDescriptions(typeof(Resources),
        nameof(Resources.ScrapingData_Option0_Description),
        nameof(Resources.ScrapingData_Option1_Description)
    )]
    [Image(typeof(ScrapingData), "Activities.Web.Icons.scraping_data.png")]
    [PathIndex(40, 160)]
    [PlatformCompatibility(PlatformCompatibilityTypes.Windows, PlatformCompatibilityTypes.Linux)]
    public class ScrapingData : ABrowserActivity
    {
        /// <summary>
        /// Read only when optionID is 0, which is the option its Options(0) marker ties it to.
        /// </summary>
        [LocalizableScreenName(nameof(Resources.ScrapingData_XPath_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ScrapingData_XPath_Description), typeof(Resources))]
        [Options(0)]
        [VisualProvider(typeof(CompositeWebProvider))]
        [IsRequired(true)]
        public string XPath { get; set; }

        /// <summary>
        /// Read for every optionID other than 0. It is passed as the first argument in place of
        /// XPath.
        /// </summary>
        [LocalizableScreenName(nameof(Resources.ScrapingData_XmlString_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ScrapingData_XmlString_Description), typeof(Resources))]
        [Options(1)]
        [IsRequired(true)]
        public string XmlString { get; set; }

        /// <summary>
        /// Passed on both paths together with NextPageTimeout. How an empty value is handled is
        /// left to ScrapeDataFromPage.
        /// </summary>
        [LocalizableScreenName(nameof(Resources.ScrapingData_NextPageXpath_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ScrapingData_NextPageXpath_Description), typeof(Resources))]
        [VisualProvider(typeof(CompositeWebProvider))]
        public string NextPageXpath { get; set; }

        /// <summary>
        /// In seconds and multiplied by 1000 before the call, so the default of 20 becomes 20000.
        /// Only the option-0 call takes it.
        /// </summary>
        [LocalizableScreenName(nameof(Resources.ScrapingData_SearchTableTimeout_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ScrapingData_SearchTableTimeout_Description), typeof(Resources))]
        [Options(0)]
        public int SearchTableTimeout { get; set; } = 20;

        [LocalizableScreenName(nameof(Resources.ScrapingData_NextPageTimeout_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ScrapingData_NextPageTimeout_Description), typeof(Resources))]
        public int NextPageTimeout { get; set; } = 20;

        [LocalizableScreenName(nameof(Resources.ScrapingData_MaxRows_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ScrapingData_MaxRows_Description), typeof(Resources))]

        public int MaxRows { get; set; } = 0;

        [LocalizableScreenName(nameof(Resources.ScrapingData_FirstRowIsHeaders_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ScrapingData_FirstRowIsHeaders_Description), typeof(Resources))]
        public bool FirstRowIsHeaders { get; set; } = false;

        /// <summary>
        /// Replaced by each run. The header step below then edits this same table in place.
        /// </summary>
        [LocalizableScreenName(nameof(Resources.ScrapingData_Result_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ScrapingData_Result_Description), typeof(Resources))]
        [IsOut]
        public DataTable Result { get; set; }

        public override void Execute(int? optionID)
        {
            // A cap of zero or less means no limit. The property itself is overwritten with
            // int.MaxValue, so it reads int.MaxValue after the run.
            if (this.MaxRows <= 0)
            {
                this.MaxRows = int.MaxValue;
            }
            // Null and any ID other than 0 take the else branch.
            if (optionID == 0)
            {
                Result = Browser.ScrapeDataFromPage(
                    XPath,
                    SearchTableTimeout * 1000,
                    NextPageXpath,
                    NextPageTimeout * 1000,
                    CancellationToken,
                    CheckPauseOrCancel,
                    this.MaxRows
                );
            }
            else
            {
                Result = Browser.ScrapeDataFromPage(
                    XmlString,
                    NextPageXpath,
                    NextPageTimeout * 1000,
                    CancellationToken,
                    CheckPauseOrCancel,
                    this.MaxRows
                );
            }

            // The first row supplies the column names and is then removed. A result with no rows
            // is left as it is.
            if (this.FirstRowIsHeaders && Result.Rows.Count > 0)
            {
                // The cell values are captured before any renaming, and the row is dropped only
                // after all columns have their names.
                var firstRow = Result.Rows[0].ItemArray;
                for (var i = 0; i < Result.Columns.Count; i++)
                {
                    // CreateColumnName checks against every current name, including this column's
                    // own name before it is renamed. A header cell "A" on a column already named
                    // "A" therefore yields "A1".
                    Result.Columns[i].ColumnName = CreateColumnName(Result.Columns, firstRow[i]);
                }
                // With a single row, the result ends up with named columns and no data rows.
                Result.Rows.RemoveAt(0);
            }
        }


        /// <summary>
        /// Returns a column name that is not yet in the collection. An empty cell becomes "Column". A
        /// taken name gets the first free suffix counting up from 1, so "Name" becomes "Name1",
        /// then "Name2".
        /// </summary>
        private string CreateColumnName(DataColumnCollection columns, object dataTableValue)
        {
            // A null cell, or one whose text is empty, takes the fallback name "Column", which
            // then goes through the same uniqueness check.
            var columnName = string.IsNullOrEmpty(dataTableValue?.ToString()) ? "Column" : dataTableValue.ToString();
            if (!columns.Contains(columnName))
            {
                return columnName;
            }
            else
            {
                // Suffixes start at 1 and the loop ends at the first unused name. With "Name" and
                // "Name1" both taken, it tries "Name1" and then returns "Name2".
                var i = 1;
                while (true)
                {
                    var newColumnName = columnName + i.ToString();
                    if (!columns.Contains(newColumnName))
                    {
                        return newColumnName;
                    }
                    else
                    {
                        i++;
                    }
                }
            }
        }
        
        /// <summary>
        /// Option 0 gets its own text. Every other ID, including null, gets the option-1 text,
        /// matching the branch in Execute.
        /// </summary>
        public override string GetRepresentation(int? optionID)
        {
            return optionID == 0
                ? Resources.ScrapingData_Representation_Option0
                : Resources.ScrapingData_Representation_Option1;
        }
    }
}

/*
 * Defines an abstract browser-automation surface that concrete drivers implement (navigation,
 * tabs, JavaScript execution, element lookup) and builds data-scraping workflows on top of it
 * using only those abstract calls. Table scraping finds an element by XPath, parses its innerHTML
 * with HtmlAgilityPack and fills a DataTable, resolving colspan and rowspan in both header and
 * body rows. XML-driven scraping reads a pointpath/columns/column description whose attributes
 * give a column name, an XPath and what to read, and builds one output column per entry. Both
 * public scrapers repeat per page: wait for load, scrape, stop at maxRows, then click a next-page
 * element and loop. Dispose delegates to Close.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Activities.Web.Enums;
using HtmlAgilityPack;
using Web.Core.Properties;

namespace Web.Core
{
    /// <summary>
    /// Subclasses supply the page-level operations; the scraping methods below reach the page only
    /// through WaitLoad, FindElement, FindElements, GetHTML and WebElement members, so whether a
    /// failed lookup throws TimeoutException or returns null depends on the subclass, and the
    /// scrapers handle both outcomes.
    /// </summary>
    public abstract class WebBrowser : IDisposable
    {
        //properties
        /// <summary>
        /// URL from address bar, not from DOM
        /// </summary>
        public abstract string URL
        {
            get;
        }

        public string WebHostInstanceId { get; set; }

        //methods
        public abstract void Navigate(string url, int timeoutMilliseconds);

        public abstract void GoBack(int timeoutMilliseconds);

        public abstract void GoForward(int timeoutMilliseconds);

        public abstract void RefreshPage(int timeoutMilliseconds);

        /// <summary>
        /// Waits for the page to load and for elements such as images, iframes and script to load too.
        /// </summary>
        public abstract void WaitLoad(CancellationToken ct = default, int timeoutMilliseconds = 10000);

        /// <summary>
        /// Close only the current tab if possible, close the [remote] WebHost otherwise
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Closes all opened tabs and the remote WebHost
        /// Used if the root activity that started the process is being re-run
        /// </summary>
        public abstract void CloseBrowser();

        /// <summary>
        /// Returns the value of the last statement of the JsCode that was executed
        /// </summary>
        public abstract string ExecuteJSCode(string jscode, int timeoutMs);

        /// <summary>
        /// Returns page markup as a string; the obsolete ScrapeDataFromPageByHTML loads it into an
        /// HtmlDocument and evaluates the column XPaths against that snapshot rather than against
        /// live elements.
        /// </summary>
        public abstract string GetHTML();

        public abstract void CreateTab();

        /// <summary>
        /// The default is identity: the same member comes back unchanged unless a subclass
        /// overrides this.
        /// </summary>
        public virtual ElementMember ResolveElementMember(ElementMember member)
        {
            return member;
        }
        /// <summary>
        /// The scrapers pass their pause/cancel callback and token through so a long wait can be
        /// interrupted, and the paginating scrapers treat a TimeoutException from this call as the
        /// absence of a next-page element.
        /// </summary>
        public abstract WebElement FindElement(string path, ElementSearchBy searchBy, int timeoutMilliseconds, Action checkPauseOrCancel, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// ScrapeUnstructuredData calls this once per distinct XPath with a 10000 ms timeout and
        /// uses the order of the returned list as row order.
        /// </summary>
        public abstract List<WebElement> FindElements(string path, ElementSearchBy searchBy, int timeoutMilliseconds, Action checkPauseOrCancel, CancellationToken ct = default(CancellationToken));

        public abstract void SwitchToTab(string tabTitle);

        public abstract IReadOnlyList<string> GetOpenedTabs();

        public abstract string GetProcessName();

        /// <summary>
        /// The default returns an empty array, so a driver that does not override it reports no
        /// frame markup.
        /// </summary>
        public virtual string[] GetFramesHtml()
        {
            return Array.Empty<string>();
        }

        /// <summary>
        /// Maps the XML attrname value to a reading strategy: only "innertext", in any letter case,
        /// selects text content; every other name falls to DefaultAttr and is read as a named
        /// property or attribute.
        /// </summary>
        private AttributeName GetAttributeName(string attrName)
        {
            if (attrName.Equals("innertext", StringComparison.InvariantCultureIgnoreCase))
            {
                return AttributeName.InnerText;
            }
            else
            {
                return AttributeName.DefaultAttr;
            }
        }

        /// <summary>
        /// Selects how a column's value is read from each matched element.
        /// </summary>
        private enum AttributeName
        {
            DefaultAttr,
            InnerText,
            href
        }

        protected private string GuardUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;
            Regex regex = new Regex("^http[s]?:|file:");
            if (!(url.IndexOf(":") > url.IndexOf(".")) && !regex.IsMatch(url))
                return "http://" + url;
            return url;
        }

        /// <summary>
        /// Appends the rows of one HTML table to result in two phases. Header columns are derived
        /// only when result has no columns yet, so on later pages the columns from the first page
        /// are reused; then every row containing td cells becomes one data row.
        /// </summary>
        private void ScrapeTable(WebElement element, int maxRows, DataTable result)
        {
            var html = element.GetProperty("innerHTML");
            var webpage = new HtmlDocument();
            webpage.LoadHtml(html);
            var doc = webpage.DocumentNode;
            IEnumerable<HtmlNode> nodes;

            List<HtmlNode> rows = new List<HtmlNode>();
            // rowSpanControl maps a column index to how many more rows that column stays covered
            // by a cell spanning down from above; rowValues maps the same index to the header text
            // built so far. Both gain one entry whenever a cell reaches a new column index.
            Dictionary<int, int> rowSpanControl = new Dictionary<int, int>();
            Dictionary<int, string> rowValues = new Dictionary<int, string>();
            nodes = doc.SelectNodes("//tr");
            // The //tr search also finds rows of nested tables. Because the parsed fragment is the
            // table's inner HTML, the outer table element is absent, so any ancestor named table
            // marks a nested row and that row is dropped.
            if (nodes != null)
                nodes = nodes.Where(node => node.Ancestors().All(ancestor => !string.Equals(ancestor.Name, "table",
                    StringComparison.OrdinalIgnoreCase)));
            bool rowControlGetAllRows = false;
            // Header phase. Every row with at least one th is a header row, and such rows stack:
            // each cell's text is appended to its column's existing text with a space between.
            if (result.Columns.Count == 0 && nodes != null)
            {
                string cell = "th";
                rows = nodes.Where(c => c.Elements(cell).Count() > 0).ToList();
                rowControlGetAllRows = rows.Count == 0; // Meaning that there is no <th> element in the table. Get all rows in this case.

                // With no th anywhere, only the first row with td cells is used, and only to count
                // columns; that row is scraped again as data, because the data phase takes every
                // row that has td cells.
                if (rowControlGetAllRows)
                {
                    cell = "td";
                    rows = nodes.Where(c => c.Elements(cell).Count() > 0).Take(1).ToList();
                }
                for (int j = 0; j < rows.Count; j++)
                {
                    // At the start of each header row, columns held by a rowspan from earlier rows
                    // count down by one; a column that reaches zero is free again for this row's
                    // cells.
                    for (int k = 0; k < rowSpanControl.Count; k++)
                    {
                        rowSpanControl[k] = rowSpanControl[k] != 0 ? rowSpanControl[k] - 1 : 0;
                    }
                    int n = 0;
                    List<HtmlNode> header = rows[j].Elements(cell).ToList();
                    for (int i = 0; i < header.Count(); i++)
                    {
                        if (rowSpanControl.Count < (n + 1))
                        {
                            rowValues.Add(rowSpanControl.Count, "");
                            rowSpanControl.Add(rowSpanControl.Count, 0);
                        }

                        // An occupied column takes no cell: n moves to the next column and i is
                        // stepped back, so the same cell is tried against that column.
                        if (rowSpanControl[n] != 0)
                        {
                            n++;
                            i--;
                        }
                        else
                        {
                            // Worked example: row one is th rowspan=2 Name, th colspan=2 Sales;
                            // row two is th Q1, th Q2. Row one gives column 0 Name with span 2,
                            // and columns 1 and 2 both Sales. Before row two, column 0 drops to 1,
                            // so Q1 skips it and lands in column 1 as Sales Q1, and Q2 gives
                            // column 2 Sales Q2.
                            var currentValue = rowValues[n] == "" ? "" : rowValues[n] + " ";
                            string value = header.ElementAt(i).InnerText.Trim();
                            rowValues[n] = currentValue + value;
                            // A cell with a numeric colspan fills colspan columns: the first gets
                            // its text here and the loops below copy the same text into the
                            // following colspan-1 columns, creating dictionary entries as needed.
                            // A non-numeric colspan is treated as absent.
                            string attrcolspan = header.ElementAt(i).Attributes["colspan"]?.Value;
                            int parsedcolspan;
                            if (attrcolspan != null && int.TryParse(attrcolspan, out parsedcolspan))
                            {
                                string attrrowspan = header.ElementAt(i).Attributes["rowspan"]?.Value;
                                int parsedrowspan;
                                if (attrrowspan != null && int.TryParse(attrrowspan, out parsedrowspan))
                                {
                                    // A positive rowspan is stored unchanged because the countdown
                                    // at the top of the next header row subtracts one before any
                                    // check, so rowspan=2 blocks exactly one following header row.
                                    if (parsedrowspan > 0)
                                    {
                                        rowSpanControl[n] = parsedrowspan;
                                        n++; //Next column
                                        for (int k = 0; k < parsedcolspan - 1; k++)
                                        {
                                            if (rowSpanControl.Count < (n + 1))
                                            {
                                                rowValues.Add(rowSpanControl.Count, "");
                                                rowSpanControl.Add(rowSpanControl.Count, 0);
                                            }

                                            rowSpanControl[n] = parsedrowspan;
                                            rowValues[n] = (rowValues[n] + " " + value).TrimStart();
                                            n++;
                                        }
                                    }
                                    else //meaning that rowspan = 0
                                    {
                                        // A rowspan of zero or less labels the spanned columns
                                        // without reserving them for later header rows.
                                        rowSpanControl[n] = 0;
                                        n++;
                                        //apply to multiple columns
                                        for (int k = 0; k < parsedcolspan - 1; k++)
                                        {
                                            if (rowSpanControl.Count < (n + 1))
                                            {
                                                rowValues.Add(rowSpanControl.Count, "");
                                                rowSpanControl.Add(rowSpanControl.Count, 0);
                                            }

                                            rowSpanControl[n] = 0;
                                            rowValues[n] = (rowValues[n] + " " + value).TrimStart();
                                            n++;
                                        }
                                    }
                                }
                                else // means that there is no rowspan attribute
                                {
                                    // Colspan without a usable rowspan: the spanned columns get
                                    // the label but are not reserved.
                                    rowSpanControl[n] = 0;
                                    n++;
                                    //apply for multiple columns
                                    for (int k = 0; k < parsedcolspan - 1; k++)
                                    {
                                        if (rowSpanControl.Count < (n + 1))
                                        {
                                            rowValues.Add(rowSpanControl.Count, "");
                                            rowSpanControl.Add(rowSpanControl.Count, 0);
                                        }

                                        rowSpanControl[n] = 0;
                                        rowValues[n] = (rowValues[n] + " " + value).TrimStart();
                                        n++;
                                    }
                                }
                            }
                            else//meaning that no colspan attribute.
                            {
                                // Single-column cell: it reserves this column for later header
                                // rows only when rowspan parses to a positive number.
                                string attrrowspan = header.ElementAt(i).Attributes["rowspan"]?.Value;
                                int parsedrowspan;
                                if (attrrowspan != null && int.TryParse(attrrowspan, out parsedrowspan))
                                {
                                    if (parsedrowspan > 0)
                                        rowSpanControl[n] = parsedrowspan;
                                    else
                                        rowSpanControl[n] = 0;
                                }
                                else
                                {
                                    rowSpanControl[n] = 0;
                                }
                                n++;
                            }
                        }


                    }
                }

                // Without th cells, the sample row's text is discarded and the columns are named
                // Column0, Column1 and so on, one per counted column including colspan expansion.
                if (rowControlGetAllRows)
                {
                    for (int i = 0; i < rowValues.Count; i++)
                    {
                        rowValues[i] = "Column" + i.ToString();
                        result.Columns.Add(rowValues[i]);
                    }
                }
                else
                {
                    // Each header name gets a trailing space, plus more spaces while the name is
                    // already taken, so two headers both reading Total become "Total " and "Total
                    // " instead of clashing as duplicate column names.
                    for (int i = 0; i < rowValues.Count; i++)
                    {
                        rowValues[i] += " ";
                        while (result.Columns.Contains(rowValues[i]))
                        {
                            rowValues[i] += " ";
                        }
                        result.Columns.Add(rowValues[i]);
                    }
                }
            }
            // Data phase. The span tracker is reset to one zero per existing column, so no rowspan
            // from an earlier call, such as a previous page, carries over.
            rowSpanControl.Clear();
            Enumerable.Range(0, result.Columns.Count).ToList().ForEach(h => rowSpanControl.Add(h, 0));
            if (nodes != null && rowSpanControl.Count > 0)
            {
                // Skip header rows without data cells
                rows = nodes.Where(c => c.Elements("td").Count() > 0).ToList();

                DataRow lastAddedRow = result.NewRow();
                int loopCount = 1;
                string strCol = "";
                foreach (HtmlNode row in rows)
                {
                    IEnumerable<HtmlNode> cells = row.Elements("td");
                    int cellCount = 0;
                    int columnCount = 0;
                    // Width of this row in columns: each td counts its numeric colspan, or 1
                    // otherwise, so td followed by td colspan=3 is 4 columns.
                    cells.ToList().ForEach(c => { columnCount += int.TryParse(c.Attributes["colspan"]?.Value, out var parsed) ? parsed : 1; });
                    // A row wider than the known columns adds columns with generated names and
                    // zero span entries until the counts match. loopCount keeps rising across rows
                    // within this call, and spaces are appended to a name that is already taken.
                    if (rowSpanControl.Count < columnCount)
                    {
                        while (result.Columns.Count != columnCount)
                        {
                            rowSpanControl.Add(rowSpanControl.Count, 0);
                            strCol = "EVVIVIOColumn" + loopCount.ToString();
                            while (result.Columns.Contains(strCol))
                            {
                                strCol += " ";
                            }
                            result.Columns.Add(strCol);
                            loopCount++;
                        }
                    }


                    lastAddedRow = result.NewRow();

                    // Walks columns, not cells: i is the column index and cellCount the next
                    // unused td. Once the cells run out, the remaining columns of a narrower row
                    // are filled with empty strings.
                    for (int i = 0; i < rowSpanControl.Count; i++)
                    {
                        // A column still covered by a rowspan from above copies the value of the
                        // last row already added to result and counts down. Here the stored count
                        // is rowspan-1 and is checked before any decrement, so rowspan=3 makes the
                        // next two rows repeat the value.
                        if (rowSpanControl[i] != 0)
                        {
                            lastAddedRow[i] = result.Rows[result.Rows.Count - 1][i];
                            rowSpanControl[i] = rowSpanControl[i] - 1;
                        }
                        else
                        {
                            if (cells.Count() <= cellCount)
                            {
                                lastAddedRow[i] = "";
                                continue;
                            }
                            // A cell with a numeric colspan writes its text into colspan
                            // consecutive columns and moves i past them; if rowspan is numeric
                            // too, each of those columns is also reserved for rowspan-1 following
                            // rows. Example: colspan=2 rowspan=2 at column 1 fills columns 1 and 2
                            // and marks both with 1.
                            if (cells.ElementAt(cellCount).Attributes["colspan"]?.Value != null)
                            {
                                int parsedcolspan;
                                if (int.TryParse(cells.ElementAt(cellCount).Attributes["colspan"]?.Value, out parsedcolspan))
                                {
                                    if (cells.ElementAt(cellCount).Attributes["rowspan"]?.Value != null)
                                    {
                                        int parsedrowspan;
                                        if (int.TryParse(cells.ElementAt(cellCount).Attributes["rowspan"]?.Value, out parsedrowspan))
                                        {

                                            lastAddedRow[i] = cells.ElementAt(cellCount).InnerText.Trim();
                                            rowSpanControl[i] = int.Parse(cells.ElementAt(cellCount).Attributes["rowspan"].Value) - 1;
                                            for (int k = 0; k < int.Parse(cells.ElementAt(cellCount).Attributes["colspan"].Value) - 1; k++)
                                            {
                                                lastAddedRow[i + 1 + k] = lastAddedRow[i];
                                                rowSpanControl[i + 1 + k] = int.Parse(cells.ElementAt(cellCount).Attributes["rowspan"].Value) - 1;
                                            }
                                            i = i + int.Parse(cells.ElementAt(cellCount).Attributes["colspan"].Value) - 1;
                                            cellCount++;
                                            continue;
                                        }
                                    }
                                    lastAddedRow[i] = cells.ElementAt(cellCount).InnerText.Trim();
                                    for (int k = 0; k < int.Parse(cells.ElementAt(cellCount).Attributes["colspan"].Value) - 1; k++)
                                    {
                                        lastAddedRow[i + 1 + k] = lastAddedRow[i];
                                    }
                                    i = i + int.Parse(cells.ElementAt(cellCount).Attributes["colspan"].Value) - 1;
                                    cellCount++;
                                    continue;
                                }
                            }
                            // Single-column cell with a numeric rowspan: its column is reserved
                            // for rowspan-1 following rows.
                            if (cells.ElementAt(cellCount).Attributes["rowspan"]?.Value != null)
                            {
                                int parsedrowspan;
                                if (int.TryParse(cells.ElementAt(cellCount).Attributes["rowspan"]?.Value, out parsedrowspan))
                                {

                                    lastAddedRow[i] = cells.ElementAt(cellCount).InnerText.Trim();
                                    rowSpanControl[i] = int.Parse(cells.ElementAt(cellCount).Attributes["rowspan"].Value) - 1;
                                    cellCount++;
                                    continue;
                                }
                            }
                            // Plain cell, or one whose span attributes do not parse as integers:
                            // its trimmed text fills one column.
                            lastAddedRow[i] = cells.ElementAt(cellCount).InnerText.Trim();
                            cellCount++;

                        }
                    }
                    // Each tr with td cells yields exactly one row, even when every value in it is
                    // carried over from above or padded.
                    result.Rows.Add(lastAddedRow);
                }
            }
        }

        /// <summary>
        /// Reads the columns from a static HtmlAgilityPack document rather than from live elements.
        /// Each column entry becomes its own one-column table of the values its XPath matches, and
        /// those tables are then joined side by side by row index. An XPath that matches nothing
        /// gives an empty table, and for names other than innertext a node lacking the attribute
        /// contributes null.
        /// </summary>
        [Obsolete]
        private DataTable ScrapeUnstructuredData(XDocument xdoc, HtmlDocument doc)
        {
            DataTable dt;
            DataTable result = new DataTable();

            List<DataTable> tables = new List<DataTable>();
            var columns = xdoc.Element("pointpath").Element("columns").Elements("column");
            foreach (XElement element in columns)
            {
                dt = new DataTable();
                HtmlNodeCollection selectedNodes = doc.DocumentNode.SelectNodes(element.Attribute("xpath").Value);
                List<string> list = null;
                string attrName = element.Attribute("attrname").Value;
                var attrNameEnum = GetAttributeName(attrName);
                if (attrNameEnum == AttributeName.InnerText)
                {
                    list = selectedNodes?.Select(c => c.InnerText).ToList();
                }
                else
                    list = selectedNodes?.Select(c => c.GetAttributeValue(attrName, null)).ToList();
                if (list == null)
                    list = new List<string>();
                if (dt.Columns.Contains(element.Attribute("name").Value) == false)
                    dt.Columns.Add(element.Attribute("name").Value);
                list.ForEach(c => dt.Rows.Add(c));
                tables.Add(dt);
            }
            foreach (var table in tables)
            {
                result = MergeTablesByIndex(result, table);
            }
            return result;
        }

        /// <summary>
        /// Live-page counterpart: every column XPath goes through FindElements, with pause/cancel
        /// checked and the page load awaited before each column. Elements are cached by XPath, so
        /// several columns reading different attributes of the same nodes cost one lookup and stay
        /// aligned row by row.
        /// </summary>
        private DataTable ScrapeUnstructuredData(XDocument xdoc, CancellationToken ct, Action checkPauseCancel)
        {
            var columnsWithValues = new Dictionary<string, List<string>>();
            var webElements = new Dictionary<string, List<WebElement>>(); // key is an xPath

            foreach (var element in xdoc.Element("pointpath").Element("columns").Elements("column"))
            {
                checkPauseCancel();
                WaitLoad(ct);
                //Find all elements and retrieve attributes/Inner Text from each
                //If innerHTML, TAG or other attributes that are not InnerText needed, it will be treated as default.
                var colName = element.Attribute("name").Value;
                string attrName = element.Attribute("attrname").Value;
                var xpath = element.Attribute("xpath").Value;
                List<WebElement> webElementsForSelector;
                if (webElements.ContainsKey(xpath))
                    webElementsForSelector = webElements[xpath];
                else
                {
                    webElementsForSelector = FindElements(xpath, ElementSearchBy.XPath, 10000, checkPauseCancel, ct);
                    webElements[xpath] = webElementsForSelector;
                }
                List<string> list = new List<string>();
                var attrNameEnum = GetAttributeName(attrName);
                switch (attrNameEnum)
                {
                    case AttributeName.DefaultAttr:
                        // attrname is passed to GetProperty exactly as written, so values such as
                        // innerHTML or href are read as properties of each element.
                        list = webElementsForSelector.Select(c => { return c.GetProperty(attrName); })?.ToList();
                        break;
                    case AttributeName.InnerText:
                        list = webElementsForSelector.Select(c => { return c.GetText(); })?.ToList();
                        break;
                }

                // Keyed by column name, so a later column entry with the same name replaces an
                // earlier one.
                columnsWithValues[colName] = list;
            }
            //Create a DataTable from the Dictionary result
            var result = new DataTable();
            var columns = columnsWithValues.Select(x => new DataColumn(x.Key)).ToArray();
            result.Columns.AddRange(columns);
            // The row count is the length of the longest column, and shorter columns are padded
            // with empty strings. Example: three names and two prices give three rows, the last
            // with an empty price.
            int maxRows = columnsWithValues.Select(keyVal => keyVal.Value.Count()).Max();
            for (int rowIndex = 0; rowIndex < maxRows; rowIndex++)
            {
                var newRow = result.NewRow();
                columnsWithValues.Select(x => (x.Key, rowIndex < x.Value.Count ? x.Value[rowIndex] : string.Empty))
                   .ToList().ForEach(x => newRow.SetField(x.Key, x.Item2));
                result.Rows.Add(newRow);
            }
            // Marks the rows as unchanged before the caller merges them into its accumulated
            // table.
            result.AcceptChanges();
            return result;
        }

        /// <summary>
        /// Joins two tables column-wise, pairing rows by position. A mainTable with no columns
        /// returns addTable itself, and a mainTable with columns but no rows has its columns
        /// appended to addTable, which is returned. Otherwise a new table holds mainTable's columns
        /// followed by addTable's, addTable is first padded with blank rows up to mainTable's row
        /// count, and the result has mainTable's row count, so extra addTable rows are not carried
        /// over. addTable is modified in those branches.
        /// </summary>
        [Obsolete]
        private DataTable MergeTablesByIndex(DataTable mainTable, DataTable addTable)
        {
            if (mainTable == null || addTable == null)
                throw new ArgumentNullException("t1 or t2", "Both tables must not be null");

            if (mainTable.Columns.Count == 0)
                return addTable;

            if (mainTable.Rows.Count == 0)
            {
                foreach (DataColumn column in mainTable.Columns)
                {
                    addTable.Columns.Add(column.ColumnName, column.DataType);
                }
                return addTable;
            }

            var clone = mainTable.Clone();
            foreach (DataColumn column in addTable.Columns)
            {
                clone.Columns.Add(column.ColumnName, column.DataType);
            }

            if (mainTable.Rows.Count > addTable.Rows.Count)
            {
                //Fill addTable with empty rows if MainTable has more rows than main
                //    (Or the rows will be dropped when LINQ does the zip)
                int difference = mainTable.Rows.Count - addTable.Rows.Count;
                for (int i = 0; i < difference; i++)
                {
                    addTable.Rows.Add(addTable.NewRow());
                }
            }

            // Each output row is mainTable's values followed by addTable's, the same order in
            // which the columns were added to clone.
            var newRows = mainTable.AsEnumerable().Zip(addTable.AsEnumerable(),
                          (r1, r2) => r1.ItemArray.Concat(r2.ItemArray).ToArray());
            //Ok to use DataTable RowsCollection for new table because we've added columns in order
            foreach (var rowArray in newRows)
            {
                clone.Rows.Add(rowArray);
            }
            return clone;
        }

        /// <summary>
        /// Paginated table scraping: each pass waits for load, finds the element at xpath, requires
        /// it to be a table and appends its rows to the same result. Since ScrapeTable builds
        /// headers only while result has no columns, the columns come from the first page and later
        /// pages only add rows, plus extra columns when a row is wider. The loop stops on
        /// cancellation, on reaching maxRows, when no next-page XPath is given, or when no
        /// next-page element is found.
        /// </summary>
        public DataTable ScrapeDataFromPage(string xpath, int elementSearchTimeout, string xpathToNextPage, int nextPageSearchingTimeout, CancellationToken ct, Action CheckPauseCancel, int maxRows = 0)
        {
            DataTable result = new DataTable();
            bool clickNextPageButton = true;
            while (clickNextPageButton && !ct.IsCancellationRequested)
            {
                clickNextPageButton = false;
                WaitLoad(ct, elementSearchTimeout);
                CheckPauseCancel();
                WebElement element = FindElement(xpath, ElementSearchBy.XPath, elementSearchTimeout, CheckPauseCancel, ct);
                // tagName is compared with upper-case TABLE, the form the DOM reports for HTML
                // elements; any other element throws.
                if (element.GetProperty("tagName") == "TABLE")
                {
                    ScrapeTable(element, maxRows, result);
                }
                else
                {
                    throw new Exception(Resources.ScrapeDataFromPage_NotTableError);
                }
                CheckPauseCancel();
                // A maxRows of 0 or less means no limit. When the limit is reached, only the first
                // maxRows rows are kept; the table holds at least maxRows rows at this point, so
                // CopyToDataTable has rows to copy.
                if (maxRows > 0 && result.Rows.Count >= maxRows)
                {
                    result = result.Select().Take(maxRows).CopyToDataTable();
                    return result;
                }
                if (string.IsNullOrEmpty(xpathToNextPage))
                    break;
                WebElement nextbttn = null;
                // A TimeoutException while looking for the next-page element ends pagination
                // instead of failing the whole scrape.
                try
                {
                    nextbttn = FindElement(xpathToNextPage, ElementSearchBy.XPath, nextPageSearchingTimeout, CheckPauseCancel, ct);
                }
                catch (TimeoutException)
                {
                    //no more pages left
                }
                if (nextbttn != null)
                {
                    CheckPauseCancel();
                    // After the click the loop repeats, and WaitLoad at the top waits for the new
                    // page before it is scraped.
                    nextbttn.Click(10000, ct);
                    clickNextPageButton = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Scrapes data from the specified page. Unstructured data scraping - Using xml file to query a page/document for the elements effectively
        /// </summary>
        /// <param name="xmlString">XML string.</param>
        /// <param name="xpathToNextPage">XPath to navigation button that models a "Next page" button. null or empty string stops pagination.</param>
        /// <param name="nextPageSearchingTimeout">A maximum amount of time to wait for next page navigation element to show up.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <param name="CheckPauseCancel">A lambda that optionally pauses the current activity and throws a ExecutionPausedException or a StopExecutionException depending on user’s choice.</param>
        /// <param name="maxRows">Window of scraped results.</param>
        public DataTable ScrapeDataFromPage(string xmlString, string xpathToNextPage, int nextPageSearchingTimeout, CancellationToken ct, Action CheckPauseCancel, int maxRows = 0)
        {
            // The output columns are fixed up front from the XML names in document order, so
            // DataTable.Merge below appends each page's rows into the matching columns by name.
            DataTable result = new DataTable();
            var xdoc = XDocument.Parse(xmlString);
            var columns = xdoc.Element("pointpath").Element("columns").Elements("column");
            foreach (XElement element in columns)
            {
                result.Columns.Add(element.Attribute("name").Value);
            }
            // The do-while scrapes at least one page; the flag becomes true only when a next-page
            // element was found and clicked.
            bool clickNextPageButton = false;
            do
            {
                // Here the next-page timeout also bounds the wait for the page to load.
                WaitLoad(ct, nextPageSearchingTimeout);
                CheckPauseCancel();
                result.Merge(ScrapeUnstructuredData(xdoc, ct, CheckPauseCancel));
                if (maxRows > 0 && result.Rows.Count >= maxRows)
                {
                    result = result.Select().Take(maxRows).CopyToDataTable();
                    return result;
                }
                //clicking the next page button if exists
                if (!string.IsNullOrWhiteSpace(xpathToNextPage))
                {
                    WebElement nextbttn = null;
                    try
                    {
                        nextbttn = FindElement(xpathToNextPage, ElementSearchBy.XPath, nextPageSearchingTimeout, CheckPauseCancel, ct);
                    }
                    catch (TimeoutException)
                    {
                        //pages finished.
                    }
                    if (nextbttn != null)
                        clickNextPageButton = true;
                    else
                    {
                        clickNextPageButton = false;
                    }
                    if (nextbttn != null)
                    {
                        nextbttn.Click(10000, ct);
                    }
                    else
                        clickNextPageButton = false;

                    // Waits half a second after each next-page attempt, before the next pass waits
                    // for the page to load.
                    Task.Delay(500).Wait();

                }
            } while (clickNextPageButton);
            return result;
        }

        [Obsolete]
        /// <summary>
        /// Scrapes data from the specified page. Unstructured data scraping - Using xml file to query a page/document for the elements effectively
        /// </summary>
        /// <param name="xmlString">XML string.</param>
        /// <param name="xpathToNextPage">XPath to navigation button that models a "Next page" button. null or empty string stops pagination.</param>
        /// <param name="nextPageSearchingTimeout">A maximum amount of time to wait for next page navigation element to show up.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <param name="CheckPauseCancel">A lambda that optionally pauses the current activity and throws a ExecutionPausedException or a StopExecutionException depending on user’s choice.</param>
        /// <param name="maxRows">Window of scraped results.</param>
        public DataTable ScrapeDataFromPageByHTML(string xmlString, string xpathToNextPage, int nextPageSearchingTimeout, CancellationToken ct, Action CheckPauseCancel, int maxRows = 0)
        {
            // Uses the same pagination as the XML overload, but each page is scraped from a
            // GetHTML snapshot by the HtmlDocument-based reader. Any exception from the next-page
            // lookup propagates to the caller, so pagination continues only while FindElement
            // returns an element.
            DataTable result = new DataTable();
            var xdoc = XDocument.Parse(xmlString);
            bool clickNextPageButton = false;
            do
            {
                HtmlDocument htmlDocument = new HtmlDocument();
                WaitLoad(ct, nextPageSearchingTimeout);
                htmlDocument.LoadHtml(GetHTML());
                CheckPauseCancel();
                // result starts with no columns here, so Merge takes its schema from the first
                // page's table.
                result.Merge(ScrapeUnstructuredData(xdoc, htmlDocument));
                if (maxRows > 0 && result.Rows.Count >= maxRows)
                {
                    result = result.Select().Take(maxRows).CopyToDataTable();
                    return result;
                }
                //clicking the next page button if exists
                if (!string.IsNullOrWhiteSpace(xpathToNextPage))
                {
                    WebElement nextbttn = FindElement(xpathToNextPage, ElementSearchBy.XPath, nextPageSearchingTimeout, CheckPauseCancel, ct);
                    if (nextbttn != null)
                        clickNextPageButton = true;
                    else
                    {
                        clickNextPageButton = false;
                    }
                    nextbttn?.Click(10000, ct);
                }
            } while (clickNextPageButton);
            return result;
        }
        /// <summary>
        /// Disposal delegates to Close, not CloseBrowser, so what happens to the remaining tabs and
        /// the host is whatever the subclass's Close does.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}

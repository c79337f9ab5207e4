/*
 * Checks that tables and column lists scraped from pages served by the shared fixture come back
 * with the expected headers and rows. Each test navigates the fixture's single browser to a page
 * and scrapes it into a DataTable. It then compares the column names, or the rows flattened by
 * Text. Each scrape navigates first, because the browser is shared across the collection.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Program.Tests.Web;

[Collection(WebHostCollection.Name)]
public class ScrapingTests
{
    private const string Columns = """
        <pointpath><columns><column name="Name" attrname="innertext" xpath="//table[@id='t']//tr/td[1]" />
        <column name="Tag" attrname="tagName" xpath="//table[@id='t']//tr/td[1]" /></columns></pointpath>
        """;

    private readonly WebHostFixture _web;

    public ScrapingTests(WebHostFixture web)
    {
        _web = web;
    }

    [Fact]
    public void ATableIsReadWithItsStackedHeadersAcrossPages()
    {
        var table = Scrape("table", "//table[@id='t']", "//a[@id='more']");

        // The two header rows are stacked into names such as "Price Net ", and the fourth cell of
        // the second page's last row adds a fourth column.
        Assert.Equal(new[] { "Name ", "Price Net ", "Price Gross ", "EVVIVIOColumn1" }, table.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
        // B's rowspan copies 3 into C's row, and the second page's header row yields no data row.
        Assert.Equal("A,1,2,|B,3,4,|C,3,5,|D,7,8,|E,9,10,more", Text(table));
        // A maxRows of 2 stops after A and B, without following the next link.
        Assert.Equal("A,1,2|B,3,4", Text(Scrape("table", "//table[@id='t']", "//a[@id='more']", 2)));
        Assert.Equal("The element found by the XPath is not a table.", Assert.Throws<Exception>(() => Scrape("table", "//p[@id='p']", null)).Message);
    }

    [Fact]
    public void ATableWithoutHeadersGetsNumberedColumnsAndKeepsNestedTablesInTheirCells()
    {
        var table = Scrape("plain", "//table[@id='t']", null);

        Assert.Equal(new[] { "Column0", "Column1" }, table.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
        Assert.Equal("x,in|y,z", Text(table));
    }

    [Fact]
    public void XmlColumnsAreReadFromTheLivePageAndFromItsHtml()
    {
        _web.Browser.Navigate(_web.Url + "table", 10000);
        // The limit of 3 keeps the live read to the first page's rows.
        var live = _web.Browser.ScrapeDataFromPage(Columns, "//a[@id='more']", 1000, default, () => { }, 3);
        _web.Browser.Navigate(_web.Url + "table", 10000);
        var html = _web.Browser.ScrapeDataFromPageByHTML(Columns.Replace("tagName", "rowspan"), "//a[@id='more']", 1000, default, () => { });

        Assert.Equal("A,TD|B,TD|C,TD", Text(live));
        // No cell has a rowspan attribute, so the second column is empty, and the next link adds D
        // and E.
        Assert.Equal("A,|B,|C,|D,|E,", Text(html));
    }

    private DataTable Scrape(string page, string xpath, string? next, int maxRows = 0)
    {
        _web.Browser.Navigate(_web.Url + page, 10000);
        // A maxRows of 0, the default here, gave every row of both pages in the first test.
        return _web.Browser.ScrapeDataFromPage(xpath, 5000, next, 1000, default, () => { }, maxRows);
    }

    /// <summary>
    /// Cells are joined by commas and rows by "|", and empty cells print as nothing, so a row of A,
    /// 1, 2 and an empty cell gives "A,1,2,".
    /// </summary>
    private static string Text(DataTable table) =>
        string.Join("|", table.Rows.Cast<DataRow>().Select(row => string.Join(",", row.ItemArray)));
}

/*
 * Checks the totals page's parts: footer totals and averages, totals over all rows rather than
 * only the shown page, group headings with subtotals, and sorting and paging driven by postbacks.
 * Each test fetches totals.aspx and compares the grid rows, joined by '|', that Site.Rows returns.
 */
using System.Linq;
using Xunit;

// Totals, averages, all-rows totals, grouping; sorting and paging
public class TotalsTests
{
    [Fact]
    public void TotalsAveragesAndAllRowTotals()
    {
        string html = Site.Get("totals.aspx");
        Assert.Equal("Total:|13|81.00|", Site.Rows(html, "Totals")[3]);
        Assert.Equal("Average:|8", Site.Rows(html, "Averages").Last());
        // all rows, not just the page's two
        Assert.Equal(new[] { "customer|quantity", "Alpine Foods|10", "Alpine Foods|3", "Total:|40", "1|2|3" }, Site.Rows(html, "AllTotals"));
    }

    [Fact]
    public void GroupingAddsGroupRowsAndSubtotals()
    {
        Assert.Equal(new[] { "customer|amount", "North", "Alpine Foods|45.00", "Alpine Foods|36.00", "|$81.00", "South", "Baltic Trade|250.00", "|$250.00",
            "West", "Baltic Trade|-45.00", "Coastal Goods|108.00", "|$63.00", "Total:|394.00" }, Site.Rows(Site.Get("totals.aspx"), "Groups"));
    }

    [Fact]
    public void HeaderClickSortsAscendingThenDescending()
    {
        // Posting the grid's own event target with Sort$amount twice toggles the order, first
        // ascending with the lowest amount first, then descending.
        string html = Site.PostBack("totals.aspx", Site.Get("totals.aspx"), "Totals$ctl00", "Sort$amount");
        Assert.Equal(new[] { "Baltic Trade|20|-45.00|", "Alpine Foods|3|36.00|" }, Site.Rows(html, "Totals").Skip(1).Take(2));
        html = Site.PostBack("totals.aspx", html, "Totals$ctl00", "Sort$amount");
        Assert.Equal(new[] { "Baltic Trade|1|250.00|", "Coastal Goods|6|108.00|" }, Site.Rows(html, "Totals").Skip(1).Take(2));
    }

    [Fact]
    public void PagerShowsTheSecondPage()
    {
        // Page$2 shows the second page of two rows, and the footer totals only that page: 1 + 20 =
        // 21 and 250.00 - 45.00 = 205.00.
        string html = Site.PostBack("totals.aspx", Site.Get("totals.aspx"), "Totals$ctl00", "Page$2");
        Assert.Equal(new[] { "Baltic Trade|1|250.00|", "Baltic Trade|20|-45.00|", "Total:|21|205.00|" }, Site.Rows(html, "Totals").Skip(1).Take(3));
    }
}

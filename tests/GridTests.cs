using System;
using System.Linq;
using Xunit;

// The grid from a SQL query, views, tile mode and the property-mapping file
public class GridTests
{
    [Fact]
    public void OdbcGridShowsTheRowsOnceThePasswordReachesPwd()
    {
        // the connection string's Pwd={pwd} takes the Password property, kept as InnerPassword after the first visit
        string html = Site.Get("default.aspx");
        // Take(2) keeps the header and the first order only.
        Assert.Equal(new[] { "id|customer|region|amount|orderdate", "1|Alpine Foods|North|45.00|1/5/2026 12:00:00 AM" }, Site.Rows(html, "OdbcOrders").Take(2));
        // Minus one for the header row leaves the five orders.
        Assert.Equal(5, Site.Rows(html, "OdbcOrders").Count - 1);
        // the evaluation started on the owner's first visit
        Assert.Contains("30 day Evaluation period: 30 days left", Site.Part(html, "OdbcOrders"));
    }

    [Fact]
    public void SqlServerGridLooksUpColumnFormatsWithSelect()
    {
        string html = Site.Get("default.aspx");
        Assert.Equal("id|customer|product|owner", Site.Rows(html, "SqlOrders")[0]);
        // Index 3 is the third order, because index 0 is the header.
        Assert.Equal("Take #3|Riga|Amber|jdoe", Site.Rows(html, "SqlOrders")[3]);
        // a page parameter with an apostrophe is a text in the lookup's SQL
        html = Site.Get("default.aspx?columnformats=customer:select city from customers where customer={v} and city <> '{{city}}'&city=O'Neil");
        // The page's columnformats replaces the default one. With city <> 'O''Neil' true, the
        // lookup still yields Riga.
        Assert.Equal("3|Riga|Amber|jdoe", Site.Rows(html, "SqlOrders")[3]);
        // a lookup that fails gives its connection back: with a pool of one, the next part still gets it
        html = Site.Get("queries.aspx?wp=1&connection=" + Site.SingleConnection("lookup") + "&query=SELECT id, customer FROM orders&columnformats=customer:select nosuchcolumn from customers where customer={v}");
        Assert.DoesNotContain("max pool size was reached", html);
    }

    [Fact]
    public void QueryPlaceholdersTakeTheUserThePageAndParameters()
    {
        string html = Site.Get("queries.aspx");
        // {DefaultRegion} from the web's property bag, {more=6} shortens the customer
        Assert.Equal(new[] { "id|who|login|userid|locale|page|customer", "4|jdoe|jdoe|7|1033|queries.aspx|Baltic…", "5|jdoe|jdoe|7|1033|queries.aspx|Coasta…" }, Site.Rows(html, "Placeholders"));
        // the query string wins over the property bag
        Assert.Equal(new[] { "1", "2" }, Site.Rows(Site.Get("queries.aspx?DefaultRegion=North"), "Placeholders").Skip(1).Select(r => r.Split('|')[0]));
        // a page address with an apostrophe stays a text in the SQL
        Assert.Equal("4|jdoe|jdoe|7|1033|queries.aspx?note=O'Neil|Baltic…", Site.Rows(Site.Get("queries.aspx?note=O'Neil"), "Placeholders")[1]);
    }

    [Fact]
    public void RequiredParameterHoldsTheQueryBackUntilGiven()
    {
        // No rows at all, header included, while the parameter is missing.
        Assert.Empty(Site.Rows(Site.Get("queries.aspx"), "Required"));
        Assert.Equal(new[] { "id|product", "3|Amber", "4|Fish" }, Site.Rows(Site.Get("queries.aspx?customer=Baltic%20Trade"), "Required"));
        // a value with an apostrophe is a text in the SQL, not a syntax error
        Assert.DoesNotContain("SQL Execute Error", Site.Part(Site.Get("queries.aspx?customer=O'Neil"), "Required"));
    }

    [Fact]
    public void GlobalQueryComesFromWebConfigAndIsServedFromTheCache()
    {
        // The first visit fills the cache, so the traced second visit reports the cache hit.
        // cache=0 bypasses it.
        Site.Get("queries.aspx");
        string html = Site.Get("queries.aspx?AEtrace=1");
        Assert.Equal(new[] { "1", "3", "5" }, Site.Rows(html, "Global").Skip(1).Select(r => r.Split('|')[0]));
        Assert.Contains("Data Table from Cache", Site.Part(html, "Global"));
        Assert.DoesNotContain("Data Table from Cache", Site.Part(Site.Get("queries.aspx?AEtrace=1&cache=0"), "Global"));
        // a query that failed is not cached: the next visit runs it again and shows the error again
        Site.Get("queries.aspx?cache=5");
        Assert.Contains("SQL Execute Error", Site.Part(Site.Get("queries.aspx?cache=5"), "BadSql"));
    }

    [Fact]
    public void ElevatedQueriesRunThroughSPSecurity()
    {
        string html = Site.Part(Site.Get("queries.aspx?options=elevated=1|trace=1&cache=0"), "Global");
        Assert.Contains("<li>Executed elevated", html);
        // Four rows: the header plus the global query's three orders.
        Assert.Equal(4, Site.Rows(html, "Global").Count);
    }

    [Fact]
    public void StoredProcedureRunsWithItsParameters()
    {
        Assert.Equal(new[] { "id|customer|quantity", "4|Baltic Trade|20", "5|Coastal Goods|6" }, Site.Rows(Site.Get("queries.aspx"), "Procedure"));
    }

    [Fact]
    public void ViewsAndReportsGiveTheQuery()
    {
        string html = Site.Get("queries.aspx");
        string[] shipped = { "id|customer|amount", "5|Coastal Goods|108.00", "3|Baltic Trade|250.00", "1|Alpine Foods|45.00" };
        Assert.Equal(shipped, Site.Rows(html, "View"));
        Assert.Equal(shipped, Site.Rows(html, "ViewById"));
        // the report groups by its first column, which is hidden
        var report = Site.Rows(html, "Report");
        Assert.Equal("customer|amount", report[0]);
        // The total row sums all five amounts: 45+36+250-45+108 = 394.00.
        Assert.Equal("Total:|394.00", report[report.Count - 1]);
    }

    [Fact]
    public void ProblemsShowAsTheWebPartsOwnMessages()
    {
        string html = Site.Get("queries.aspx");
        Assert.Contains("No Connection string specified!", Site.Part(html, "NoConnection"));
        Assert.Contains("No SQL SELECT Statement specified!", Site.Part(html, "NoQuery"));
        Assert.Contains("SQL Execute Error: column \"nosuchcolumn\" does not exist", Site.Part(html, "BadSql"));
        Assert.Contains("SQL Execute Error: The 'Microsoft.ACE.OLEDB.12.0' provider is not registered on the local machine.", Site.Part(html, "OleDb"));
        // a failed ODBC query closes its connection: the database's sessions do not grow
        Func<int> sessions = () => int.Parse(Site.Rows(Site.Get("totals.aspx?wp=1&connection=[DemoOdbc]&query=SELECT count(*) FROM pg_stat_activity WHERE usename = 'brid'"), "Totals")[1]);
        int before = sessions();
        for (int i = 0; i < 3; i++) Site.Get("totals.aspx?wp=1&connection=[DemoOdbc]&query=SELECT nosuchcolumn FROM orders");
        // The bound allows the counting queries' own sessions, but not one left open by each of
        // the three failed queries.
        Assert.InRange(sessions(), 0, before + 2);
    }

    [Fact]
    public void OptionsSetTheRowsMessageFilterAndPager()
    {
        string html = Site.Get("totals.aspx?options=rowsmessage=Page {page}: {count} of {total}|filter=customer <> 'Alpine Foods'|pagermode=1");
        // The filter drops Alpine Foods and leaves three rows, of which the first page shows two.
        Assert.Contains("Page 1: 2 of 3", Site.Part(html, "Totals"));
        Assert.Equal("Baltic Trade|1|250.00|", Site.Rows(html, "Totals")[1]);
        Assert.Contains("Page$Next&#39;)\">&nbsp;>&nbsp;</a>", Site.Part(html, "Totals"));
        Assert.Contains("Nothing here", Site.Part(Site.Get("totals.aspx?options=filter=customer = 'Nobody'|emptytext=Nothing here"), "Totals"));
        // the trace lists the options and the user agent as text
        html = Site.Part(Site.Get("totals.aspx?AEtrace=1&useragent=mozilla <3&options=filter=quantity < 3"), "Totals");
        Assert.Contains("<li>Option filter=quantity &lt; 3", html);
        Assert.Contains("<li>UserAgent=mozilla &lt;3|", html);
        // a request without a User-Agent header gets the grid too
        Assert.Equal("Average:|8", Site.Rows(Site.Get("totals.aspx", false), "Averages").Last());
    }

    [Fact]
    public void BadFilterExpressionShowsAsTheWebPartsError()
    {
        // ">>" is not an operator of the filter syntax, so the part shows its own error with the
        // expression.
        Assert.Contains("Filter Expression Error <b>quantity >> 2</b>", Site.Part(Site.Get("totals.aspx?options=filter=quantity >> 2"), "Totals"));
    }

    [Fact]
    public void TileModeTakesTheQueryAndConnectionFromTheQueryString()
    {
        // The query is escaped because its spaces and "<" would otherwise break the query string.
        string html = Site.Get("queries.aspx?wp=1&query=" + Uri.EscapeDataString("SELECT id, product FROM orders WHERE id < 3 ORDER BY id") + "&connection=[DemoSql]");
        Assert.Equal(new[] { "id|product", "1|Cheese", "2|Chocolate" }, Site.Rows(html, "Required"));
        // a part without a connection string gives its message in tile mode too
        Assert.Contains("No Connection string specified!", Site.Part(Site.Get("queries.aspx?wp=1"), "NoConnection"));
    }

    [Fact]
    public void PropertyMappingFileOverridesTheQuery()
    {
        // The mapping file's query gives order 3 only and names the customer column Client.
        Assert.Equal(new[] { "id|Client|region", "3|Baltic Trade|South" }, Site.Rows(Site.Get("queries.aspx"), "Mapped"));
    }
}

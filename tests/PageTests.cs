using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Header and footer, print, add new record, page reload, refresh, column selector; the update callback
public class PageTests
{
    [Fact]
    public void HeaderAndFooterResolveTheirTokens()
    {
        string html = Site.Part(Site.Get("default.aspx"), "OdbcOrders");
        Assert.Contains("Orders seen by jdoe, first customer Alpine Foods", html);
        // Expected in the en-US short date form, whatever the test machine's culture.
        Assert.Contains("Listed on " + DateTime.Today.ToString("d", new CultureInfo("en-US")), html);
        // a header or footer from the query string is text
        html = Site.Part(Site.Get("default.aspx?header=Orders <5 days&footer=Amounts <100"), "OdbcOrders");
        Assert.Contains("Orders &lt;5 days", html);
        Assert.Contains("Amounts &lt;100", html);
        // the {today=} token at the very start of the header
        Assert.Contains(DateTime.Today.Year + " orders", Site.Part(Site.Get("default.aspx?header={today=yyyy} orders"), "OdbcOrders"));
    }

    [Fact]
    public void PrintAddNewReloadAndRefreshLinks()
    {
        string html = Site.Part(Site.Get("default.aspx"), "OdbcOrders");
        // The captured grid number must be the same one printGrid is given. Newlines are removed
        // so '.*' can span the lines of the div.
        Assert.Matches("<div id='AESVgrid(\\d+)'>.*<a class='ms-addnew AESVprint' ID='print' href='javascript:printGrid\\(\"AESVgrid\\1\"\\);'>Print..</a>", html.Replace("\n", ""));
        Assert.Contains("<a class='AESVnewlink' ID='idHomePageNewLink' href='http://127.0.0.1:", html);
        Assert.Contains("/default.aspx?addNew=1' target='_self'>Add new record</a>", html);
        // 300000 ms, a reload every 5 minutes.
        Assert.Matches("AESVtimer=setTimeout\\(\"AESVpageReload\\d+\\(\\);\",300000\\);", html);
        Assert.Contains("onclick=\"javascript:__doPostBack('__AESVrefreshOdbcOrders');\"", html);
        // the page's address and the frame's name stay inside their script strings
        html = Site.Part(Site.Get("default.aspx?note=O'Neil&ifr=O'Neil"), "OdbcOrders");
        Assert.Contains("u = 'http://127.0.0.1:" + (Environment.GetEnvironmentVariable("BRIDEREL_PORT") ?? "8080") + "/default.aspx?note=O\\u0027Neil&ifr=O\\u0027Neil';", html);
        Assert.Contains("getElementById('AEIF_O\\u0027Neil')", html);
    }

    [Fact]
    public void ColumnSelectorHidesTheColumnsPostedBack()
    {
        string html = Site.Get("filters.aspx");
        Assert.Contains("SQLColumns.aspx?columns=id,customer,region,product,orderdate,&select=11111", html);
        // select=11111 shows all five columns. Posting 10011 keeps the 1st, 4th and 5th: id,
        // product, orderdate.
        html = Site.PostBack("filters.aspx", html, "__AESVcolumnselect", "", "Filters$AESQselectedColumns=10011");
        Assert.Equal("id|product|orderdate", Site.Rows(html, "Filters")[0]);
    }

    [Fact]
    public void UpdateLinkRunsTheProcedureAndTheGridShowsTheChange()
    {
        string html = Site.Get("default.aspx");
        // Index 0 is the header row, so [4] is the fourth data row, before its owner changes.
        Assert.Equal("Take #4|Riga|Fish|asmith", Site.Rows(html, "SqlOrders")[4]);
        // The postback target and argument are read from the page's own link. {uid} stands for the
        // requesting user.
        Match link = Regex.Match(html, "__doPostBack\\('(__AESVupdateSqlOrders)', '(assign_order,@id=4,@owner=\\{uid\\})'\\)");
        html = Site.PostBack("default.aspx", html, link.Groups[1].Value, link.Groups[2].Value);
        Assert.Equal("Take #4|Riga|Fish|jdoe", Site.Rows(html, "SqlOrders")[4]);
        // an update that fails gives its connection back: with a pool of one, the row lookups still get it
        string page = "default.aspx?wp=1&connection=" + Site.SingleConnection("update");
        // A non-numeric @id makes the update fail.
        html = Site.PostBack(page, Site.Get(page), "__AESVupdateSqlOrders", "assign_order,@id=x,@owner={uid}");
        Assert.Contains("Update Error:", html);
        // With a pool of one, a connection kept by the failed update would leave the lookups
        // waiting until the pool gave up.
        Assert.DoesNotContain("max pool size was reached", html);
    }
}

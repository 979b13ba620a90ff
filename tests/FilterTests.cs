/*
 * Tests the search filters of the parts on filters.aspx. Each test gets the page, posts it back
 * with filter field values and usually the part's AESVFilterButton, then compares the ids of the
 * rows returned. Field names follow the pattern part id, $AESQ, part id again, control kind and
 * index, as in Filters$AESQFilterstbox0.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Search filters
public class FilterTests
{
    static string[] Ids(string html, string part)
    {
        // Skip(1) drops the header row, and the text before the first | is the row's id.
        return Site.Rows(html, part).Skip(1).Select(r => r.Split('|')[0]).ToArray();
    }

    static string Search(params string[] fields)
    {
        // Appending the button's name=value, spaces included, makes the postback count as a Search
        // click.
        return Site.PostBack("filters.aspx", Site.Get("filters.aspx"), "", "", fields.Concat(new[] { "Filters$AESVFilterButton= Search " }).ToArray());
    }

    [Fact]
    public void TextBoxNarrowsTheRowsAndFillsTheHeaderToken()
    {
        string html = Search("Filters$AESQFilterstbox0=alp");
        // alp finds Alpine Foods' orders 1 and 2, so this box matches part of the value regardless
        // of case.
        Assert.Equal(new[] { "1", "2" }, Ids(html, "Filters"));
        Assert.Contains("Customer alp, region", html);
    }

    [Fact]
    public void ExclamationMarkMatchesExactly()
    {
        // Fish finds order 4 but Fis finds none, so this box compares the whole value.
        Assert.Equal(new[] { "4" }, Ids(Search("Filters$AESQFilterstbox1=Fish"), "Filters"));
        Assert.Empty(Ids(Search("Filters$AESQFilterstbox1=Fis"), "Filters"));
    }

    [Fact]
    public void StarGivesAPasswordBox()
    {
        Assert.Contains("type=\"password\" size=\"16\" name=\"Filters$AESQFilterstbox2\"", Site.Get("filters.aspx"));
        Assert.Equal(new[] { "4", "5" }, Ids(Search("Filters$AESQFilterstbox2=es"), "Filters"));
    }

    [Fact]
    public void ComboIsFilledFromTheDataAndNarrowsTheRows()
    {
        // The combo starts with an empty, selected option followed by the data's values. Removing
        // \r lets the expected text hold with either line ending.
        Assert.Contains("<option selected=\"selected\" value=\"\"></option>\n\t\t<option value=\"North\">North</option>\n\t\t<option value=\"South\">South</option>", Site.Get("filters.aspx").Replace("\r", ""));
        Assert.Equal(new[] { "4", "5" }, Ids(Search("Filters$AESQFilterscombo3=West"), "Filters"));
    }

    [Fact]
    public void DateAndDateRangeNarrowTheRows()
    {
        // The date control posts its value in a nested $Date field, and 2/11/2026 selects only
        // order 3.
        Assert.Equal(new[] { "3" }, Ids(Search("Filters$AESQFiltersdtc4$Date=2/11/2026"), "Filters"));
        // The range combo's value is two dates joined by », here 2/1/2026 to 2/1/2125, which
        // selects orders 3, 4 and 5.
        Assert.Equal(new[] { "3", "4", "5" }, Ids(Search("Filters$AESQFiltersdaterangecombo5=2/1/2026»2/1/2125"), "Filters"));
    }

    [Fact]
    public void SqlLookupCombosCascade()
    {
        string html = Site.Get("filters.aspx");
        Assert.Contains("<option value=\"West\">WEST</option>", Site.Part(html, "Lookups"));
        // The event target is the first combo, so this postback is its change, not a search.
        // Afterwards the second combo lists only West's customers.
        html = Site.PostBack("filters.aspx", html, "Lookups$AESQLookupscombo0", "", "Lookups$AESQLookupscombo0=West");
        // The regex collects the option texts. Keeping only texts with a space leaves the two-word
        // customer names.
        Assert.Equal(new[] { "Baltic Trade", "Coastal Goods" }, Regex.Matches(Site.Part(html, "Lookups"), "<option (?:selected=\"selected\" )?value=\"[^\"]+\">([a-zA-Z ]+)</option>").Cast<Match>().Select(m => m.Groups[1].Value).Where(v => v.Contains(" ")));
        // West must be posted again for the first combo alongside the second combo's value, giving
        // order 5.
        html = Site.PostBack("filters.aspx", html, "Lookups$AESQLookupscombo1", "", "Lookups$AESQLookupscombo0=West", "Lookups$AESQLookupscombo1=Coastal Goods");
        Assert.Equal(new[] { "5" }, Ids(html, "Lookups"));
        // a lookup that cannot be bound gives its connection back: with a pool of one, the next part still gets it
        html = Site.Get("filters.aspx?wp=1&connection=" + Site.SingleConnection("combo") + "&filter=@region\\select name from regions");
        Assert.Contains("Combo SQL DataBind Error: Cannot find column 1.", html);
        Assert.DoesNotContain("max pool size was reached", html);
    }

    [Fact]
    public void PresetFiltersAndSqlPlaceholders()
    {
        // region=West is preset; {fu:customer} and {f:region} put the upper-cased and the plain text into the SQL
        Assert.Equal(new[] { "4", "5" }, Ids(Site.Get("filters.aspx"), "Presets"));
        // Posting tbox1 empty clears the preset West, so only b on the upper-cased customer
        // applies, selecting Baltic Trade's orders 3 and 4.
        string html = Site.PostBack("filters.aspx", Site.Get("filters.aspx"), "", "", "Presets$AESQPresetstbox0=b", "Presets$AESQPresetstbox1=", "Presets$AESVFilterButton= Search ");
        Assert.Equal(new[] { "3", "4" }, Ids(html, "Presets"));
        // a value with an apostrophe is a text in the SQL, not a syntax error
        html = Site.PostBack("filters.aspx", Site.Get("filters.aspx"), "", "", "Presets$AESQPresetstbox0=O'N", "Presets$AESQPresetstbox1=", "Presets$AESVFilterButton= Search ");
        Assert.DoesNotContain("SQL Execute Error", Site.Part(html, "Presets"));
    }

    [Fact]
    public void OneTextBoxSearchesSeveralColumns()
    {
        // ch occurs in Cheese and Chocolate, the products of orders 1 and 2, so this box also
        // searches columns other than customer.
        string html = Site.PostBack("filters.aspx", Site.Get("filters.aspx"), "", "", "Columns$AESQColumnstbox0=ch", "Columns$AESVFilterButton= Search ");
        Assert.Equal(new[] { "1", "2" }, Ids(html, "Columns"));
        html = Site.PostBack("filters.aspx", Site.Get("filters.aspx"), "", "", "Columns$AESQColumnstbox0=O'N", "Columns$AESVFilterButton= Search ");
        Assert.DoesNotContain("Filter Expression Error", Site.Part(html, "Columns"));
    }

    [Fact]
    public void GridIsHeldBackUntilAFilterIsSet()
    {
        // With no filter set on first load, Rows is empty, with not even a header row.
        Assert.Empty(Site.Rows(Site.Get("filters.aspx"), "HeldBack"));
        string html = Site.PostBack("filters.aspx", Site.Get("filters.aspx"), "", "", "HeldBack$AESQHeldBacktbox0=Coastal", "HeldBack$AESVFilterButton= Search ");
        Assert.Equal(new[] { "5" }, Ids(html, "HeldBack"));
    }

    [Fact]
    public void ResetButtonCallsTheServedScript()
    {
        string html = Site.Get("filters.aspx");
        // The Reset button calls resetAESVfilter with the part id and 1.
        Assert.Contains("onclick='resetAESVfilter(\"Filters\",1)' value='Reset'", html);
        // The script address is taken from the page's src attribute, where it is HTML-encoded, so
        // it is decoded before it is requested.
        string script = Regex.Match(html, "src=\"/(WebResource.axd[^\"]+)\"").Groups[1].Value;
        Assert.Contains("function resetAESVfilter(wpid, refresh)", Site.Get(System.Web.HttpUtility.HtmlDecode(script)));
    }
}

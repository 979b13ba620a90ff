/*
 * Tests CSV export by getting a page and posting it back with the part's ExportButton named as the
 * submitting control. The response body is then decoded as UTF-8. Separate tests cover the
 * download headers, separators and skipped columns, boolean mapping, the totals row, quoting and
 * the byte order mark.
 */
using System.Net;
using System.Text;
using Xunit;

// Export to CSV
public class ExportTests
{
    static string Export(string pathAndQuery, string part, out WebHeaderCollection headers)
    {
        // The HTML from the GET is passed to the post along with the button name. The response
        // headers come back through headers.
        byte[] csv = Site.Post(pathAndQuery, Site.Get(pathAndQuery), part + "$ExportButton", "", new string[0], out headers);
        return Encoding.UTF8.GetString(csv);
    }

    [Fact]
    public void ExportGivesTheRowsWithTheSeparatorAndSkippedColumns()
    {
        WebHeaderCollection headers;
        // Orders: CSVSeparator ";" and exportskipcolumns=orderdate
        string csv = Export("default.aspx", "OdbcOrders", out headers);
        Assert.Equal("attachment;filename=Orders.csv", headers["content-disposition"]);
        Assert.StartsWith("id;customer;region;amount\n1;Alpine Foods;North;45.00\n2;Alpine Foods;North;36.00\n", csv);
    }

    [Fact]
    public void ExportMapsBooleansAndAddsTheTotalsRow()
    {
        WebHeaderCollection headers;
        // %09 is a URL-encoded tab. The /txt suffix goes with the expected Totals.txt file name
        // and text/plain type.
        string csv = Export("totals.aspx?options=exportboolean=Y;N&csvseparator=%09/txt", "Totals", out headers);
        Assert.Equal("attachment;filename=Totals.txt", headers["content-disposition"]);
        Assert.StartsWith("text/plain", headers["Content-Type"]);
        // In the totals row, quantity is 10+3+1+20+6 = 40 and amount is
        // 45.00+36.00+250.00-45.00+108.00 = 394.00. Shipped gets no total, so its cell is empty.
        Assert.Equal("customer\tquantity\tamount\tshipped\nAlpine Foods\t10\t45.00\tY\nAlpine Foods\t3\t36.00\tN\nBaltic Trade\t1\t250.00\tY\n"
            + "Baltic Trade\t20\t-45.00\tN\nCoastal Goods\t6\t108.00\tY\nTotal\t40\t394.00\t\n", csv);
        // a skipped column has no place in the totals row either
        Assert.EndsWith("\nTotal,394.00,\n", Export("totals.aspx?options=exportskipcolumns=quantity&csvseparator=,", "Totals", out headers));
        // a value with the separator is quoted, its own quotes doubled
        Assert.Contains("\n\"say \"\"hi\"\", ok\",2\n", Export("totals.aspx?wp=1&connection=[DemoOdbc]&query=SELECT 'say \"hi\", ok' AS customer, 2 AS quantity&csvseparator=,", "Totals", out headers));
    }

    [Fact]
    public void Utf8ExportStartsWithTheByteOrderMark()
    {
        WebHeaderCollection headers;
        // Here /utf-8 goes with a text/csv type and a leading byte order mark.
        string csv = Export("totals.aspx?csvseparator=,/utf-8", "Totals", out headers);
        Assert.Equal("text/csv", headers["Content-Type"]);
        // Encoding.UTF8.GetString keeps a leading BOM as U+FEFF in the string, which is why
        // StartsWith can see it.
        Assert.StartsWith("\uFEFFcustomer,quantity,amount,shipped\n", csv);
    }
}

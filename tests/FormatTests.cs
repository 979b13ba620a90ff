using Xunit;

// Column formatting, widths, names, header groups, negative numbers
public class FormatTests
{
    /// <summary>
    /// Fetched once and shared by every test in the class.
    /// </summary>
    static readonly string html = Site.Part(Site.Get("formats.aspx"), "Formats");

    [Fact]
    public void ColumnFormatsShapeTheCells()
    {
        // order 4: {v}, conditional, css=, {num=}, {C}, negative style, {date=}, boolean[], mail, template, link
        Assert.Contains("<td><b>Baltic Trade</b></td><td style=\"color:red\">West</td><td align=\"right\" style=\"color:blue;font-weight:bold\">20</td>"
            + "<td align=\"right\">2.3</td><td align=\"right\">$45.00</td><td align=\"right\"><span style='color:red'>-45.00</span></td>"
            + "<td align=\"right\">2026-03-02</td><td>No</td><td><a href='mailto:boris@baltic.example'><img src='/_layouts/images/msg16.gif' hspace=9 border=0></a></td>"
            + "<td>Order 4 of Baltic Trade</td><td><a href='http://baltic.example'>baltic.example</a></td>", html);
        // the conditional's ~ replacement, and boolean's true text
        Assert.Contains("<td>N!</td>", html);
        Assert.Contains("<td>Yes</td>", html);
        // a secure web address is a link as well
        Assert.Contains("<a href='https://secure.example'>secure.example</a>", Site.Part(Site.Get("queries.aspx?wp=1&connection=[DemoOdbc]&query=SELECT 'https://secure.example' AS site"), "Required"));
    }

    [Fact]
    public void WidthsNamesAndHeaderGroupsShapeTheHeader()
    {
        // Header groups: "Order" spans two columns and the next group spans four.
        Assert.Contains("<td align=\"center\" colspan=\"2\" style=\"color:navy;background-color:silver;\">Order</td><td align=\"center\" colspan=\"4\"", html);
        // id is hidden (width 0), customer is 160 pixels wide and named Client
        Assert.Contains("<tr class=\"AESVgridHeader\" align=\"left\">\n\t\t\t\t<th align=\"left\" scope=\"col\" style=\"font-weight:normal;width:160px;color:navy;\">Client</th>", html.Replace("\r", ""));
        Assert.Contains(">Total Amount</th>", html);
        // without the header row the cells take the widths, in percent or with an alignment in front
        string cells = Site.Part(Site.Get("formats.aspx?columnheaders=0&columnwidths=customer:50%;region:<>80"), "Formats");
        // columnheaders=0 drops the header row. "50%" stays a percentage, while "<>80" loses its
        // alignment prefix and becomes 80px.
        Assert.Contains("<td style=\"width:50%;\"><b>Alpine Foods</b></td><td style=\"width:80px;\">N!</td>", cells);
    }

    [Fact]
    public void NumberFormatsAndLinksToDialogsRenderAsBuilt()
    {
        string html = Site.Part(Site.Get("formats.aspx"), "Links");
        // detailpopup and addnewpopup open the SQL Edit dialog with the row's values
        Assert.Contains("ZALRERAEdit.aspx?key=Links&AESEId=1', title:'Edit order', dialogReturnValueCallback:SQLRefreshCallback})} tdql1();\" href=\"#\">Edit</a>", html);
        // The add dialog's address carries AddNew=1 and the row's customer.
        Assert.Contains("AddNew=1&customer=Alpine Foods', title:'New order'", html);
        // {i}, {M}, {%}, {globalformat}, {newflag=}
        Assert.Contains("<td align=\"right\">10 pcs.</td><td align=\"right\">4.50</td><td align=\"right\">4.5%</td><td style=\"color:green\">North</td>"
            + "<td align=\"right\">1/5/2026 12:00:00 AM<img src='/_layouts/1033/images/new.gif'", html);
        // dialog=, send=, {blob=}
        Assert.Contains("showModalDialog({url:'/_layouts/BrideRel/Product.aspx?p=Cheese', title:'Edit'", html);
        Assert.Contains("/_layouts/15/BrideRel/AESendItem.aspx?List=Orders&ID=anna@alpine.example', title:'Send Item'", html);
        Assert.Contains("/_layouts/BrideRel/SQLBlob.aspx?blobid=http://alpine.example&key=Links&blobcolumn=website</td>", html);
        // [popup:] opens a window of the given size
        Assert.Contains("window.open('/_layouts/BrideRel/Product.aspx?id=1','aesqlwindow','toolbar=0,location=0,directories=0,status=0,menubar=0,scrollbars=0,width=400,height=300')\">Sheet</a>", html);
        // the page's query string reaches the edit dialog's address encoded
        Assert.Contains("ZALRERAEdit.aspx?key=Links&AESEId=1&note=O%27Neil', title:'Edit order'", Site.Part(Site.Get("formats.aspx?note=O'Neil"), "Links"));
    }

    [Fact]
    public void EditLinksShowOnlyToMembersOfTheEditorsGroup()
    {
        Assert.Contains("title:'Edit order'", Site.Part(Site.Get("formats.aspx?options=editors=Order Editors"), "Links"));
        Assert.DoesNotContain("title:'Edit order'", Site.Part(Site.Get("formats.aspx?options=editors=Auditors"), "Links"));
        // A group that does not exist shows an error instead of silently hiding the links.
        Assert.Contains("SP Group '<b>Nobody</b>' Error", Site.Part(Site.Get("formats.aspx?options=editors=Nobody"), "Links"));
    }
}

using System;
using System.Collections.ObjectModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using BrideRel;
using Microsoft.SharePoint.WebPartPages;
using Xunit;

public class ConnectionTests
{
    // a part of the example's demo database, in its evaluation (the owner placed it a day ago)
    static ZALRERA Part(Page page, string id, string query)
    {
        HtmlForm form = new HtmlForm();
        page.Controls.Add(form);
        ZALRERA part = new ZALRERA();
        part.ID = id;
        part.StrConnection = "[DemoOdbc]";
        part.Query = query;
        part.InstallDate = DateTime.Now.AddDays(-1);
        form.Controls.Add(part);
        return part;
    }

    // SharePoint's filter web part, as an IFilterValues provider
    public class FilterProvider : IFilterValues
    {
        public string[] Values;
        public int ParameterCount;

        public string ParameterName
        {
            get { return "Filter Value {1}"; }
        }

        public ReadOnlyCollection<string> ParameterValues
        {
            get { return new ReadOnlyCollection<string>(Values); }
        }

        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters)
        {
            ParameterCount = parameters.Count;
        }
    }

    public class OneFilterValue : Page
    {
        protected override void OnInit(EventArgs e)
        {
            FilterProvider provider = new FilterProvider { Values = new[] { "South" } };
            Part(this, "Consumer", "SELECT id FROM orders WHERE region = '{1}' ORDER BY id").SetConsumerFilterConnection(provider);
            Controls.Add(new LiteralControl("<h2>parameters " + provider.ParameterCount + "</h2>"));
        }
    }

    [Fact]
    public void FilterValuesConsumerTakesOneValue()
    {
        string html = Host.Render<OneFilterValue>();
        Assert.Equal(new[] { "id", "3" }, Site.Rows(html, "Consumer"));
        Assert.Contains("parameters 30", html);
    }
}

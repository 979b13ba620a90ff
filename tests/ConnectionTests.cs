/*
 * Tests web part connections by building a ZALRERA part inside a form on a page and handing it a
 * provider object. The providers are filter values, a field or a row, and ZALRERA can also act as
 * a field provider. Each page is rendered through Host.Render or fetched with Site.Get. Site.Rows
 * then reads the part's table as a header followed by data rows whose cells are joined by |.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using BrideRel;
using Microsoft.SharePoint.WebPartPages;
using Xunit;

// Web part connections, made the way SharePoint's web part manager makes them
public class ConnectionTests
{
    // a part of the example's demo database, in its evaluation (the owner placed it a day ago)
    public static ZALRERA Part(Page page, string id, string query)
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
            // The name holds the same {1} token that the test queries use as their placeholder.
            get { return "Filter Value {1}"; }
        }

        public ReadOnlyCollection<string> ParameterValues
        {
            // ReadOnlyCollection wraps Values without copying it, so each read sees the current
            // array. A null Values would make the constructor throw.
            get { return new ReadOnlyCollection<string>(Values); }
        }

        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters)
        {
            // Only the count is kept, so the page can print it; the test expects 30.
            ParameterCount = parameters.Count;
        }
    }

    public class OneFilterValue : Page
    {
        protected override void OnInit(EventArgs e)
        {
            FilterProvider provider = new FilterProvider { Values = new[] { "South" } };
            // The single value South fills '{1}', and the expected result is order 3 alone.
            Part(this, "Consumer", "SELECT id FROM orders WHERE region = '{1}' ORDER BY id").SetConsumerFilterConnection(provider);
            // The text is built after the connection call, so it shows the count that
            // SetConsumerParameters stored during that call.
            Controls.Add(new LiteralControl("<h2>parameters " + provider.ParameterCount + "</h2>"));
        }
    }

    public class SeveralFilterValues : Page
    {
        protected override void OnInit(EventArgs e)
        {
            FilterProvider provider = new FilterProvider { Values = new[] { "North", "West" } };
            // The expected ids 1, 2, 4 and 5 are the North and West orders, so both values must
            // reach the IN list, not just the first.
            Part(this, "Consumer", "SELECT id FROM orders WHERE region IN ('{1}') ORDER BY id").SetConsumerFilterConnection(provider);
        }
    }

    [Fact]
    public void FilterValuesConsumerTakesOneValueOrSeveral()
    {
        string html = Host.Render<OneFilterValue>();
        Assert.Equal(new[] { "id", "3" }, Site.Rows(html, "Consumer"));
        Assert.Contains("parameters 30", html);
        Assert.Equal(new[] { "id", "1", "2", "4", "5" }, Site.Rows(Host.Render<SeveralFilterValues>(), "Consumer"));
    }

    // SharePoint's list web part, as an IWebPartField provider
    public class FieldProvider : IWebPartField
    {
        /// <summary>
        /// The field is typed object so a page can swap in a number; NumberFieldConsumer uses 4.
        /// </summary>
        public object Value = "Coastal Goods";

        public PropertyDescriptor Schema
        {
            // The schema is the descriptor of an anonymous type's customer member, which names the
            // field customer with type string.
            get { return TypeDescriptor.GetProperties(new { customer = "" })[0]; }
        }

        public void GetFieldValue(FieldCallback callback)
        {
            // The callback is invoked at once with the current Value.
            callback(Value);
        }
    }

    public class FieldConsumer : Page
    {
        protected override void OnInit(EventArgs e)
        {
            Part(this, "Consumer", "SELECT id FROM orders WHERE customer = '{1}' ORDER BY id").SetConnectionInterface(new FieldProvider());
        }
    }

    // a number field
    public class NumberFieldConsumer : Page
    {
        protected override void OnInit(EventArgs e)
        {
            // The number 4 fills an unquoted {1}, giving id = 4, and the expected customer is
            // Baltic Trade.
            Part(this, "Consumer", "SELECT customer FROM orders WHERE id = {1}").SetConnectionInterface(new FieldProvider { Value = 4 });
        }
    }

    [Fact]
    public void FieldConsumerPutsTheFieldValueIntoTheQuery()
    {
        // Coastal Goods has only order 5.
        Assert.Equal(new[] { "id", "5" }, Site.Rows(Host.Render<FieldConsumer>(), "Consumer"));
        Assert.Equal(new[] { "customer", "Baltic Trade" }, Site.Rows(Host.Render<NumberFieldConsumer>(), "Consumer"));
    }

    public class FieldProviderPage : Page
    {
        ZALRERA provider;

        protected override void OnInit(EventArgs e)
        {
            // After WHERE id > 2 and ORDER BY id, the first row is order 3, whose region is South.
            provider = Part(this, "Provider", "SELECT region, id FROM orders WHERE id > 2 ORDER BY id");
        }

        // a consumer, once the provider has its data
        protected override void OnPreRenderComplete(EventArgs e)
        {
            // The expected <h2>region=South</h2> shows the first column's name becoming
            // ParameterName and the first row's value becoming the only parameter value.
            ITransformableFilterValues field = provider.SetFieldConnectionInterface();
            Controls.Add(new LiteralControl("<h2>" + field.ParameterName + "=" + string.Join(",", field.ParameterValues) + "</h2>"));
        }
    }

    [Fact]
    public void FieldProviderNamesItsFieldAndGivesTheFirstRowsValue()
    {
        Assert.Contains("<h2>region=South</h2>", Host.Render<FieldProviderPage>());
    }

    // a list's row with a number column, as an IWebPartRow provider
    public class NumberRowProvider : IWebPartRow
    {
        /// <summary>
        /// A one-column, one-row table, with column id of type int holding 4. DefaultView exposes
        /// it as a DataView whose item 0 is that row.
        /// </summary>
        readonly DataView view = new DataTable { Columns = { { "id", typeof(int) } }, Rows = { { 4 } } }.DefaultView;

        public PropertyDescriptorCollection Schema
        {
            // GetItemProperties(null) returns the view's column descriptors, here just id.
            get { return ((ITypedList)view).GetItemProperties(null); }
        }

        public void GetRowData(RowCallback callback)
        {
            // The DataRowView of the only row is passed, so the consumer reads id = 4 and the
            // expected product is Fish.
            callback(view[0]);
        }
    }

    public class NumberRowConsumer : Page
    {
        protected override void OnInit(EventArgs e)
        {
            Part(this, "Consumer", "SELECT product FROM orders WHERE id = {1}").SetConnectionInterface(new NumberRowProvider());
        }
    }

    [Fact]
    public void RowConnectionGivesTheMastersValuesToTheDetailsQuery()
    {
        Assert.Equal(new[] { "product", "Fish" }, Site.Rows(Host.Render<NumberRowConsumer>(), "Consumer"));
        // On connections.aspx without a city, the details part lists Alpine Foods' orders 1 and 2.
        // With city=R the master narrows to Baltic Trade of Riga, and the details follow to its
        // orders 3 and 4.
        Assert.Equal(new[] { "id|product|amount", "1|Cheese|45.00", "2|Chocolate|36.00" }, Site.Rows(Site.Get("connections.aspx"), "CustomerOrders"));
        string html = Site.Get("connections.aspx?city=R");
        Assert.Equal(new[] { "customer|city", "Baltic Trade|Riga" }, Site.Rows(html, "Customers"));
        Assert.Equal(new[] { "id|product|amount", "3|Amber|250.00", "4|Fish|-45.00" }, Site.Rows(html, "CustomerOrders"));
    }
}

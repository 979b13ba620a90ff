<%@ Page Language="C#" %>
<%@ Register Assembly="WebParts" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<%@ Register Assembly="BrideRel" Namespace="BrideRel" TagPrefix="aesv" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>BrideRel example: queries</title></head>
<body>
<form id="form1" runat="server">
<wp:WebPartManager ID="wpm" runat="server" />
<p><a href="default.aspx">Orders</a></p>

<h2>Placeholders: {uid}, {uid@}, {userid}, {locale}, {url1}, a query string or property bag value, {more=N}</h2>
<aesv:ZALRERA ID="Placeholders" runat="server" Title="Placeholders" StrConnection="[DemoOdbc]" CacheDuration="0"
  Query="SELECT id, '{uid}' AS who, '{uid@}' AS login, {userid} AS userid, {locale} AS locale, '{url1}' AS page, {more=6}customer FROM orders WHERE region = '{DefaultRegion}' ORDER BY id" />

<h2>Required parameter {!customer}</h2>
<aesv:ZALRERA ID="Required" runat="server" Title="Required" StrConnection="[DemoOdbc]"
  Query="SELECT id, product FROM orders WHERE customer = '{!customer}' ORDER BY id" />

<h2>Global query [ShippedOrders] from web.config, cached 5 minutes</h2>
<aesv:ZALRERA ID="Global" runat="server" Title="Global" StrConnection="[DemoSql]" Query="[ShippedOrders]" CacheDuration="5" />

<h2>Stored procedure</h2>
<aesv:ZALRERA ID="Procedure" runat="server" Title="Procedure" StrConnection="[DemoSql]"
  Query="orders_by_region;@region=West;@minquantity=5|tinyint" />

<h2>Views and Reports</h2>
<aesv:ZALRERA ID="View" runat="server" Title="View" StrConnection="[DemoSql]" Query="view=Shipped" />
<aesv:ZALRERA ID="ViewById" runat="server" Title="View by ID" StrConnection="[DemoSql]" Query="v=3" />
<aesv:ZALRERA ID="Report" runat="server" Title="Report" StrConnection="[DemoSql]" Query="view=Reports:ByRegion" />

<h2>Property mapping: the query comes from "\Features\BrideRel\Mapped Orders.txt" beside the site</h2>
<aesv:ZALRERA ID="Mapped" runat="server" Title="Mapped Orders" StrConnection="[DemoOdbc]" Query="SELECT id, customer FROM orders ORDER BY id" />

<h2>OLE DB (a Windows component: ends in the web part's error message here)</h2>
<aesv:ZALRERA ID="OleDb" runat="server" Title="OLE DB" StrConnection="Provider=Microsoft.ACE.OLEDB.12.0;Data Source=orders.xlsx" Query="SELECT * FROM [Sheet1$]" />

<h2>No connection string, no query, a bad statement</h2>
<aesv:ZALRERA ID="NoConnection" runat="server" Title="No connection" Query="SELECT 1" />
<aesv:ZALRERA ID="NoQuery" runat="server" Title="No query" StrConnection="[DemoSql]" />
<aesv:ZALRERA ID="BadSql" runat="server" Title="Bad SQL" StrConnection="[DemoSql]" Query="SELECT nosuchcolumn FROM orders" />
</form>
</body>
</html>

<%@ Page Language="C#" %>
<%@ Register Assembly="WebParts" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<%@ Register Assembly="BrideRel" Namespace="BrideRel" TagPrefix="aesv" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>BrideRel example: search filters</title></head>
<body>
<form id="form1" runat="server">
<wp:WebPartManager ID="wpm" runat="server" />
<p><a href="default.aspx">Orders</a></p>

<h2>Text box, exact match, password box, combo from the data, date, date range</h2>
<aesv:ZALRERA ID="Filters" runat="server" Title="Filters" StrConnection="[DemoOdbc]"
  Query="SELECT id, customer, region, product, orderdate FROM orders ORDER BY id"
  SearchFilter="customer;!product;*region;@region;#orderdate;%orderdate=All¦2026/02/01"
  SearchFilterButton="Search" SearchFilterReset="Reset" HeaderText="Customer [customer], region [region]" Options="columnselector=1" />

<h2>SQL lookup combos, cascaded, on SQL Server</h2>
<aesv:ZALRERA ID="Lookups" runat="server" Title="Lookups" StrConnection="[DemoSql]"
  Query="SELECT id, customer, region FROM orders ORDER BY id"
  SearchFilter="@region\select upper(name), name from regions order by name;@customer\select customer, customer from orders where region = '{@region}' group by customer" />

<h2>Preset value, {fu:col} and {f:col} in the SQL, held back until a filter is set</h2>
<aesv:ZALRERA ID="Presets" runat="server" Title="Presets" StrConnection="[DemoOdbc]"
  Query="SELECT id, customer, region FROM orders WHERE upper(customer) LIKE '{fu:customer}%' AND region LIKE '{f:region}%' ORDER BY id"
  SearchFilter="customer;region=West" SearchFilterButton="Search" />
<aesv:ZALRERA ID="HeldBack" runat="server" Title="Held back" StrConnection="[DemoOdbc]"
  Query="SELECT id, customer FROM orders ORDER BY id" SearchFilter="customer" SearchFilterButton="Search" ShowAll="false" />

<h2>One text box over several columns</h2>
<aesv:ZALRERA ID="Columns" runat="server" Title="Columns" StrConnection="[DemoOdbc]"
  Query="SELECT id, customer, product FROM orders ORDER BY id" SearchFilter="customer,product" SearchFilterButton="Search" />
</form>
</body>
</html>

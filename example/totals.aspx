<%@ Page Language="C#" %>
<%@ Register Assembly="WebParts" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<%@ Register Assembly="BrideRel" Namespace="BrideRel" TagPrefix="aesv" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>BrideRel example: totals, sorting, paging</title></head>
<body>
<form id="form1" runat="server">
<wp:WebPartManager ID="wpm" runat="server" />
<p><a href="default.aspx">Orders</a></p>

<h2>Totals, sorting, paging, export</h2>
<aesv:ZALRERA ID="Totals" runat="server" Title="Totals" StrConnection="[DemoOdbc]"
  Query="SELECT customer, quantity, amount, shipped FROM orders ORDER BY id" TotalColumns="quantity;amount"
  AllowSorting="true" PageSize="2" ExportEnabled="true" />

<h2>Averages</h2>
<aesv:ZALRERA ID="Averages" runat="server" Title="Averages" StrConnection="[DemoOdbc]"
  Query="SELECT customer, quantity FROM orders ORDER BY id" TotalColumns="quantity/avg" />

<h2>Totals of all rows, across pages</h2>
<aesv:ZALRERA ID="AllTotals" runat="server" Title="All totals" StrConnection="[DemoOdbc]"
  Query="SELECT customer, quantity FROM orders ORDER BY id" TotalColumns="quantity/all" PageSize="2" />

<h2>Grouping with group subtotals</h2>
<aesv:ZALRERA ID="Groups" runat="server" Title="Groups" StrConnection="[DemoOdbc]"
  Query="SELECT region, customer, amount FROM orders ORDER BY region, id" TotalColumns="amount"
  Grouping="true" Options="grouping=1" />
</form>
</body>
</html>

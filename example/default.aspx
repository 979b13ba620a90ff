<%@ Page Language="C#" %>
<%@ Register Assembly="WebParts" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<%@ Register Assembly="BrideRel" Namespace="BrideRel" TagPrefix="aesv" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>BrideRel example: orders</title></head>
<body>
<form id="form1" runat="server">
<wp:WebPartManager ID="wpm" runat="server" />
<p><a href="queries.aspx">Queries</a> | <a href="filters.aspx">Filters</a> | <a href="formats.aspx">Formats</a> |
<a href="totals.aspx">Totals</a> | <a href="connections.aspx">Connections</a></p>

<h2>Orders through ODBC</h2>
<aesv:ZALRERA ID="OdbcOrders" runat="server" Title="Orders"
  StrConnection="Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=briderel;Uid=brid;Pwd={pwd}" Password="brid"
  Query="SELECT id, customer, region, amount, orderdate FROM orders ORDER BY id"
  HeaderText="Orders seen by {uid}, first customer {column1}" FooterText="Listed on {date}"
  PageSize="10" ExportEnabled="true" CSVSeparator=";" PrintButton="true" AddNewItem="true" PageReload="5"
  Options="exportskipcolumns=orderdate|refreshbutton=1" />

<h2>Orders on SQL Server</h2>
<aesv:ZALRERA ID="SqlOrders" runat="server" Title="SQL Orders" StrConnection="[DemoSql]"
  Query="SELECT id, customer, product, owner FROM orders ORDER BY id"
  Xformations="customer:select city from customers where customer={v};id:update=assign_order,@id={v},@owner={uid}|Take #{v}" />
</form>
</body>
</html>

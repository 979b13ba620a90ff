<%@ Page Language="C#" %>
<%@ Register Assembly="WebParts" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<%@ Register Assembly="BrideRel" Namespace="BrideRel" TagPrefix="aesv" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>BrideRel example: column formats</title></head>
<body>
<form id="form1" runat="server">
<wp:WebPartManager ID="wpm" runat="server" />
<p><a href="default.aspx">Orders</a></p>

<h2>Column formats, widths, names, header groups, negative numbers</h2>
<aesv:ZALRERA ID="Formats" runat="server" Title="Formats" StrConnection="[DemoOdbc]"
  Query="SELECT id, customer, region, quantity, price, price * quantity AS total, amount, orderdate, shipped, email, note, website FROM orders ORDER BY id"
  Xformations="customer:&lt;b&gt;{v}&lt;/b&gt;;region:[West=color:red|North=~N!];quantity:css=color:blue,font-weight:bold;price:{num=#,##0.0};total:{C};orderdate:{date=yyyy-MM-dd};shipped:boolean[Yes|No];email:mail;note:template"
  ColumnWidths="id:0;customer:160" ColumnNames="customer=Client;amount=Total Amount"
  HeaderCSS="color:navy;|Order:2/silver;Figures:4/yellow;Details:5/white" Options="negativestyle=color:red" />

<h2>Numbers, links and dialogs</h2>
<aesv:ZALRERA ID="Links" runat="server" Title="Links" StrConnection="[DemoSql]"
  Query="SELECT id, customer, quantity, price, amount / 1000 AS share, region, orderdate, product, email, website, id AS sheet FROM orders WHERE id &lt; 3 ORDER BY id"
  Xformations="id:detailpopup|Edit|Edit order;customer:addnewpopup=&amp;customer={customer}|New|New order;quantity:{i} pcs.;price:{M};share:{%};region:{globalformat};orderdate:{newflag=orderdate};product:dialog=/_layouts/BrideRel/Product.aspx?p={v}|{v}..;email:send=Orders;website:{blob=website};sheet:[popup:/_layouts/BrideRel/Product.aspx?id={v},w=400,h=300,n=Sheet]"
  Options="globalformat=North:color:green|newflagdays=400" />
</form>
</body>
</html>

<%@ Page Language="C#" %>
<%@ Register Assembly="WebParts" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<%@ Register Assembly="BrideRel" Namespace="BrideRel" TagPrefix="aesv" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>BrideRel example</title></head>
<body>
<form id="form1" runat="server">
<wp:WebPartManager ID="wpm" runat="server" />
<h2>Orders through ODBC</h2>
<aesv:ZALRERA ID="OdbcOrders" runat="server" Title="Orders"
  StrConnection="Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=briderel;Uid=brid;Pwd={pwd}" Password="brid"
  Query="SELECT id, customer, region, amount, orderdate FROM orders ORDER BY id" />
</form>
</body>
</html>

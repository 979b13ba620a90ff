<%@ Page Language="C#" %>
<%@ Register Assembly="WebParts" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<%@ Register Assembly="BrideRel" Namespace="BrideRel" TagPrefix="aesv" %>
<script runat="server">
  // What SharePoint's web part manager does for a row connection: once the provider (the master
  // grid) has its data, hand its row interface to the consumer (the detail grid).
  void ConnectParts(object sender, EventArgs e)
  {
    CustomerOrders.SetConnectionInterface(Customers.GetConnectionInterface());
  }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>BrideRel example: web part connections</title></head>
<body>
<form id="form1" runat="server">
<wp:WebPartManager ID="wpm" runat="server" />
<p><a href="default.aspx">Orders</a></p>

<h2>Master: customers (row provider)</h2>
<aesv:ZALRERA ID="Customers" runat="server" Title="Customers" StrConnection="[DemoOdbc]"
  Query="SELECT customer, city FROM customers WHERE city LIKE '{city}%' ORDER BY customer" />

<h2>Detail: orders of the master's first customer (row consumer, {1} and {customer})</h2>
<asp:Panel ID="Detail" runat="server" OnPreRender="ConnectParts">
<aesv:ZALRERA ID="CustomerOrders" runat="server" Title="Customer orders" StrConnection="[DemoOdbc]"
  Query="SELECT id, product, amount FROM orders WHERE customer = '{1}' AND customer = '{customer}' ORDER BY id" />
</asp:Panel>
</form>
</body>
</html>

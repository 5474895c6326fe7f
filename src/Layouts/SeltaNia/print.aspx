<%@ Page Language="C#" Inherits="SeltaNia.PrintPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <title>Print</title>
  <style type="text/css">.AEDRprint td { padding: 2px 8px 2px 0 }</style>
</head>
<body onload="window.print()">
  <h2 id="heading" runat="server" />
  <asp:Literal ID="documents" runat="server" />
</body>
</html>

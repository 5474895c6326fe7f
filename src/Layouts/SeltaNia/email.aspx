<%@ Page Language="C#" Inherits="SeltaNia.EmailPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Send document</title></head>
<body>
  <form runat="server">
    <p><asp:Label ID="text" runat="server" /></p>
    <table>
      <tr><td>To</td><td><asp:TextBox ID="to" runat="server" Width="400" /></td></tr>
      <tr><td>Subject</td><td><asp:TextBox ID="subject" runat="server" Width="400" /></td></tr>
      <tr><td valign="top">Body</td><td><asp:TextBox ID="body" runat="server" TextMode="MultiLine" Rows="6" Width="400" /></td></tr>
    </table>
    <asp:Button ID="send" runat="server" Text="Send" OnClick="Send" />
    <p><asp:Label ID="status" runat="server" /></p>
  </form>
</body>
</html>

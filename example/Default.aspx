<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <title>Document rollup</title>
  <script type="text/javascript" src="/_layouts/15/sp.js"></script>
</head>
<body>
  <form runat="server">
    <wp:WebPartManager runat="server" ID="manager" />
    <wp:WebPartZone runat="server" ID="zone">
      <sp:QueryStringFilterWebPart runat="server" ID="filter" QueryStringParameterName="filter" Hidden="true" />
      <sn:RensaTra runat="server" ID="rollup" Title="Newest documents" NbrItems="8" NbrItemsPerSite="8"
        NbrItemsPerLibrary="8" PageSize="4" ShowFileSize="true" ShowSiteName="true" ShowListName="true"
        ShowDescription="true" ShowPictures="Author" Footer="{count} documents in {url}"
        Options="extracolumn=Category|print=Print list|email=Send;ann@example.test;bob@example.test;A document for you;Have a look:" SearchFilter="Title;@Category/button=Filter/reset=Reset" />
    </wp:WebPartZone>
  </form>
</body>
</html>

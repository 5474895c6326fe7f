using System.Web.UI;

[assembly: WebResource("SeltaNia.reset.js", "text/javascript")]
[assembly: WebResource("SeltaNia.avatar.gif", "image/gif")]

using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace SeltaNia
{
    /// <summary>
    /// The print view that the print link of the web part opens: the documents that the part listed, which
    /// it keeps in the cache for 24 hours under the key that the link hands on (RensaTra.Render.cs, "PRINT").
    /// </summary>
    public class PrintPage : Page
    {
        protected HtmlGenericControl heading;
        protected Literal documents;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            string library = Request.QueryString["library"];
            heading.InnerText = library;
            heading.Visible = !string.IsNullOrEmpty(library);
            string key = Request.QueryString["cache"];
            string printData = string.IsNullOrEmpty(key) ? null : Cache[key] as string;
            if (string.IsNullOrEmpty(printData))
            {
                documents.Text = "<p>There is nothing to print.</p>";
                return;
            }
            // The documents are divided by "|"; in each, the document's text comes first and its extra column values follow after "~".
            string rows = "";
            foreach (string document in printData.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                rows += "<tr>";
                foreach (string value in document.Split('~'))
                {
                    rows += "<td>" + HttpUtility.HtmlEncode(value) + "</td>";
                }
                rows += "</tr>";
            }
            documents.Text = "<table class=AEDRprint cellspacing=0>" + rows + "</table>";
        }
    }
}

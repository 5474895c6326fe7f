/*
 * Lets a user mail a document's link: the first load copies the link's query values into the form,
 * and the Send postback opens the site and web named by the "library" value, finds the item by
 * "id" and mails it through SPUtility.SendEmail, with the sender taken from the query string.
 * Success, failure or any exception ends up in the status label.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace SeltaNia
{
    /// <summary>
    /// The send page that the e-mail link of each document opens (RensaTra.SiteDataRollup.cs, "email document link"):
    /// To, Subject and Body come from the link, Send mails the body followed by the document's URL.
    /// </summary>
    public class EmailPage : Page
    {
        protected Label text;
        protected TextBox to;
        protected TextBox subject;
        protected TextBox body;
        protected Label status;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Only the first request fills the boxes; returning on the postback that runs Send
            // keeps what the user typed in To, Subject and Body instead of resetting them to the
            // link's values.
            if (IsPostBack) return;
            // Encoded because a Label writes its text into the page as HTML, while the TextBoxes
            // below encode their own values.
            text.Text = HttpUtility.HtmlEncode(Request.QueryString["text"]);
            to.Text = Request.QueryString["to"];
            subject.Text = Request.QueryString["subject"];
            body.Text = Request.QueryString["body"];
        }

        protected void Send(object sender, EventArgs e)
        {
            try
            {
                string library = Request.QueryString["library"];
                using (SPSite site = new SPSite(library))
                using (SPWeb web = site.OpenWeb())
                {
                    // int.Parse throws on a missing or non-numeric id, and the catch below turns
                    // that into the status message.
                    SPListItem item = web.GetList(library).GetItemById(int.Parse(Request.QueryString["id"]));
                    StringDictionary headers = new StringDictionary();
                    // The sender comes from the query string, not from a text box, so the form
                    // gives no way to change it.
                    headers.Add("from", Request.QueryString["from"]);
                    headers.Add("to", to.Text);
                    headers.Add("subject", subject.Text);
                    headers.Add("content-type", "text/plain");
                    string message = body.Text + "\r\n" + Uri.EscapeUriString(web.Url + "/" + item.Url);
                    status.Text = SPUtility.SendEmail(web, headers, message) ? "The e-mail was sent." : "Error: The e-mail could not be sent.";
                }
            }
            catch (Exception ex)
            {
                // Encoded for the same reason as the text label: status renders as HTML.
                status.Text = "Error: " + HttpUtility.HtmlEncode(ex.Message);
            }
        }
    }
}

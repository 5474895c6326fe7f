// Stand-in for SharePoint's utilities (Microsoft.SharePoint.Utilities and .WebControls) and the filter
// connection types of Microsoft.SharePoint.WebPartPages that the web part calls.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Microsoft.SharePoint
{
    public enum IconSize
    {
        Size16,
        Size32
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        // The icon file of the layouts images folder for the file's extension.
        public static string MapToIcon(SPWeb web, string fileName, string progId, IconSize size)
        {
            // The web and progId arguments are ignored here, and the name comes from the extension
            // alone. SharePoint instead looks the extension and program up in its icon mapping.
            string extension = Path.GetExtension(fileName).TrimStart('.').ToLower();
            if (extension == "") extension = "gen";
            return (size == IconSize.Size32 ? "lg_ic" : "ic") + extension + ".gif";
        }

        public static string TimeDeltaAsString(DateTime from, DateTime to)
        {
            TimeSpan delta = to - from;
            if (delta.TotalDays >= 1) return Plural((int)delta.TotalDays, "day") + " ago";
            if (delta.TotalHours >= 1) return Plural((int)delta.TotalHours, "hour") + " ago";
            if (delta.TotalMinutes >= 1) return Plural((int)delta.TotalMinutes, "minute") + " ago";
            return "a few seconds ago";
        }

        private static string Plural(int n, string unit)
        {
            return n + " " + unit + (n == 1 ? "" : "s");
        }

        public static string FormatSize(int bytes)
        {
            if (bytes < 1024) return bytes + " bytes";
            if (bytes < 1024 * 1024) return (bytes / 1024) + " KB";
            return (bytes / (1024.0 * 1024)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }

        // Hands the message on to System.Net.Mail. Mono's SmtpClient takes the host from system.net/mailSettings
        // but not a pickup folder, which is set here; one written "~/..." lies in the site. As SharePoint does,
        // answers false when the message could not be sent.
        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            try
            {
                // The web argument is not used. The server comes from the site's
                // system.net/mailSettings, whereas SharePoint uses the outgoing mail settings of
                // the web's web application.
                using (SmtpClient client = new SmtpClient())
                using (MailMessage message = new MailMessage(messageHeaders["from"], messageHeaders["to"], messageHeaders["subject"], messageBody))
                {
                    message.IsBodyHtml = messageHeaders["content-type"] != "text/plain";
                    SmtpSection settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                    if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                    {
                        string folder = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                        client.DeliveryMethod = settings.DeliveryMethod;
                        client.PickupDirectoryLocation = Directory.CreateDirectory(folder.StartsWith("~") ? HostingEnvironment.MapPath(folder) : folder).FullName;
                    }
                    client.Send(message);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string text) { return HttpUtility.HtmlEncode(text); }

        public static string HtmlDecode(string text) { return HttpUtility.HtmlDecode(text); }

        public static string EcmaScriptStringLiteralEncode(string text) { return HttpUtility.JavaScriptStringEncode(text); }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public static class CssRegistration
    {
        // Adds the style sheet link to the head of the page being processed.
        public static void Register(string url)
        {
            Page page = HttpContext.Current.Handler as Page;
            if (page != null && page.Header != null)
                page.Header.Controls.Add(new LiteralControl("<link rel='stylesheet' type='text/css' href='" + HttpUtility.HtmlAttributeEncode(url) + "' />"));
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    [Flags]
    public enum ConsumerParameterCapabilities
    {
        None = 0,
        SupportsSingleValue = 1,
        SupportsMultipleValues = 2,
        SupportsAllValue = 4
    }

    public class ConsumerParameter
    {
        public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities)
        {
            Name = name;
            Capabilities = capabilities;
        }

        public string Name { get; private set; }
        public ConsumerParameterCapabilities Capabilities { get; private set; }
    }

    public interface IFilterValues
    {
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
        void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
    }

    // A query string filter: provides the value of one query string parameter to the parts that the
    // WebPartManager connects it to, both as a field (IWebPartField) and as filter values (IFilterValues).
    public class QueryStringFilterWebPart : System.Web.UI.WebControls.WebParts.WebPart, System.Web.UI.WebControls.WebParts.IWebPartField, IFilterValues
    {
        public string QueryStringParameterName { get; set; }

        public string FilterName { get; set; }

        private string Value { get { return HttpContext.Current.Request.QueryString[QueryStringParameterName]; } }

        public System.ComponentModel.PropertyDescriptor Schema { get { return null; } }

        public void GetFieldValue(System.Web.UI.WebControls.WebParts.FieldCallback callback)
        {
            callback(Value);
        }

        public string ParameterName { get { return FilterName ?? QueryStringParameterName; } }

        public ReadOnlyCollection<string> ParameterValues
        {
            get { return Value == null ? null : new ReadOnlyCollection<string>(new[] { Value }); }
        }

        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters) { }
    }
}

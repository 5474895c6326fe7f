// Stand-in for the SharePoint object model (Microsoft.SharePoint): site collections, webs, lists,
// items and users, read from the XML content file that the appSetting "SPContentFile" names.
// Only the members that the web part calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    internal static class SPContent
    {
        // The content file is read once per request, so a change to it shows on the next request.
        public static XElement Root
        {
            get
            {
                HttpContext context = HttpContext.Current;
                XElement root = context == null ? null : context.Items["SPContent"] as XElement;
                if (root != null) return root;
                string file = System.Configuration.ConfigurationManager.AppSettings["SPContentFile"];
                if (HostingEnvironment.IsHosted && file.StartsWith("~")) file = HostingEnvironment.MapPath(file);
                root = XElement.Load(file);
                if (context != null) context.Items["SPContent"] = root;
                return root;
            }
        }

        public static string Authority
        {
            get
            {
                HttpContext context = HttpContext.Current;
                return context == null ? "http://localhost" : context.Request.Url.GetLeftPart(UriPartial.Authority);
            }
        }

        // The absolute URL of a server-relative one.
        public static string Absolute(string serverRelativeUrl)
        {
            return Authority + (serverRelativeUrl == "/" ? "" : serverRelativeUrl);
        }

        public static string Attr(XElement e, string name, string fallback = "")
        {
            XAttribute a = e.Attribute(name);
            return a == null ? fallback : a.Value;
        }

        public static string PathOf(string url)
        {
            Uri uri;
            string path = !url.StartsWith("/") && Uri.TryCreate(url, UriKind.Absolute, out uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : url;
            return path.Length > 1 ? path.TrimEnd('/') : path;
        }

        // True when path lies at or below the server-relative url.
        public static bool Under(string path, string url)
        {
            return url == "/" || path.Equals(url, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(url + "/", StringComparison.OrdinalIgnoreCase);
        }

        public static XElement Longest(IEnumerable<XElement> elements, string path)
        {
            return elements.Where(e => Under(path, Attr(e, "url"))).OrderByDescending(e => Attr(e, "url").Length).FirstOrDefault();
        }
    }

    public class SPSite : IDisposable
    {
        internal readonly XElement Element;
        private readonly string requestPath;

        public SPSite(string requestUrl)
        {
            requestPath = SPContent.PathOf(requestUrl);
            // A server-relative URL, or an absolute one on this server.
            Uri uri;
            bool here = requestUrl.StartsWith("/") || (Uri.TryCreate(requestUrl, UriKind.Absolute, out uri)
                && string.Equals(uri.GetLeftPart(UriPartial.Authority), SPContent.Authority, StringComparison.OrdinalIgnoreCase));
            if (here) Element = SPContent.Longest(SPContent.Root.Elements("site"), requestPath);
            if (Element == null) throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
        }

        public string ServerRelativeUrl { get { return SPContent.Attr(Element, "url"); } }

        public string Url { get { return SPContent.Absolute(ServerRelativeUrl); } }

        public SPWeb RootWeb { get { return new SPWeb(this, Element.Elements("web").First(w => SPContent.Attr(w, "url") == ServerRelativeUrl)); } }

        public SPWebApplication WebApplication { get { return new SPWebApplication(); } }

        internal IEnumerable<SPWeb> AllWebs { get { return Element.Elements("web").Select(w => new SPWeb(this, w)); } }

        // The web whose URL is the longest prefix of the URL that the site was opened with.
        public SPWeb OpenWeb()
        {
            return new SPWeb(this, SPContent.Longest(Element.Elements("web"), requestPath));
        }

        public SPWeb OpenWeb(Guid id)
        {
            XElement web = Element.Elements("web").FirstOrDefault(w => new Guid(SPContent.Attr(w, "id")) == id);
            if (web == null) throw new FileNotFoundException("There is no web with the id " + id + ".");
            return new SPWeb(this, web);
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike SharePoint's SPSite, which releases the site
        /// collection's resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPUser
    {
        internal readonly XElement Element;

        internal SPUser(XElement element) { Element = element; }

        public int ID { get { return int.Parse(SPContent.Attr(Element, "id")); } }

        public string Name { get { return SPContent.Attr(Element, "name"); } }

        public string LoginName { get { return SPContent.Attr(Element, "login"); } }

        internal static SPUser Find(string id)
        {
            XElement user = SPContent.Root.Elements("user").FirstOrDefault(u => SPContent.Attr(u, "id") == id);
            return user == null ? null : new SPUser(user);
        }

        // The signed-in user when the content file knows the login, else the one it marks as current.
        internal static SPUser Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                string login = context != null && context.User != null ? context.User.Identity.Name : "";
                XElement user = SPContent.Root.Elements("user").FirstOrDefault(u => login != "" && SPContent.Attr(u, "login") == login);
                return user != null ? new SPUser(user) : Find(SPContent.Attr(SPContent.Root, "currentUser"));
            }
        }

        // An empty list of user ids lets everyone in.
        internal static bool IsIn(SPUser user, string ids)
        {
            return ids == "" || (user != null && ids.Split(',').Contains(user.ID.ToString()));
        }
    }

    public enum SPBasePermissions
    {
        ViewListItems,
        AddListItems
    }

    public enum SPControlMode
    {
        Display,
        Edit
    }

    public class SPFormContext
    {
        public SPControlMode FormMode { get; internal set; }
    }

    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPFormContext FormContext { get; private set; }

        // SharePoint's tool pane opens with ToolPaneView=2; the page is then in edit mode.
        public static SPContext Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                SPContext current = context.Items["SPContext"] as SPContext;
                if (current == null)
                {
                    current = new SPContext();
                    current.Site = new SPSite(context.Request.Path);
                    current.Web = current.Site.OpenWeb();
                    current.FormContext = new SPFormContext();
                    if (context.Request.QueryString["ToolPaneView"] == "2") current.FormContext.FormMode = SPControlMode.Edit;
                    context.Items["SPContext"] = current;
                }
                return current;
            }
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// Setting this changes nothing in this stub, unlike SharePoint, where it decides how
        /// access-denied errors are handled.
        /// </summary>
        public static bool CatchAccessDeniedException { get; set; }

        /// <summary>
        /// Runs the code at once as the current user, unlike SharePoint, which runs it under the
        /// application pool's identity.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated code)
        {
            code();
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        /// <summary>
        /// Always returns the same fixed build here, whereas SharePoint reports the build installed
        /// on the farm.
        /// </summary>
        public static SPFarm Local { get { return new SPFarm(); } }

        // SharePoint Server 2019
        public Version BuildVersion { get { return new Version(16, 0, 10337, 12109); } }
    }

    public class SPWebApplication
    {
        public IEnumerable<SPSite> Sites
        {
            get { return SPContent.Root.Elements("site").Select(s => new SPSite(SPContent.Attr(s, "url"))).ToList(); }
        }
    }
}

// Stand-in for SharePoint's webs, lists and items (Microsoft.SharePoint), with the CAML that the web part
// sends: GetSiteData over the webs and lists of the content file, and SPList.GetItems.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        internal readonly XElement Element;

        internal SPWeb(SPSite site, XElement element)
        {
            Site = site;
            Element = element;
        }

        public SPSite Site { get; private set; }

        public Guid ID { get { return new Guid(SPContent.Attr(Element, "id")); } }

        public string Title { get { return SPContent.Attr(Element, "title"); } }

        public string ServerRelativeUrl { get { return SPContent.Attr(Element, "url"); } }

        public string Url { get { return SPContent.Absolute(ServerRelativeUrl); } }

        public string SiteLogoUrl { get { return SPContent.Attr(Element, "logo"); } }

        public uint Language { get { return uint.Parse(SPContent.Attr(Element, "language", "1033")); } }

        public SPUser CurrentUser { get { return SPUser.Current; } }

        public SPListCollection Lists { get { return new SPListCollection(this); } }

        // The site's users as a list: an item per user, with the user's attributes as fields.
        public SPList SiteUserInfoList
        {
            get { return new SPList(this, new XElement("list", new XAttribute("id", Guid.Empty), SPContent.Root.Elements("user"))); }
        }

        public SPList GetList(string url)
        {
            string path = SPContent.PathOf(url);
            SPList list = Lists.All.FirstOrDefault(l => SPContent.Under(path, (ServerRelativeUrl == "/" ? "" : ServerRelativeUrl) + "/" + l.RootFolder.Url));
            if (list == null) throw new FileNotFoundException("There is no list at " + url + ".");
            return list;
        }

        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            XElement fields = Caml.Parse(query.ViewFields);
            XElement lists = Caml.Parse(query.Lists).Element("Lists");
            XElement webs = Caml.Parse(query.Webs).Element("Webs");
            XElement caml = Caml.Parse(query.Query);

            DataTable table = new DataTable();
            List<string> columns = fields.Elements("FieldRef").Select(f => SPContent.Attr(f, "Name")).Concat(new[] { "ListId", "WebId", "ID" }).Distinct().ToList();
            foreach (string column in columns) table.Columns.Add(column);
            HashSet<string> userFields = new HashSet<string>(fields.Elements("FieldRef").Where(f => SPContent.Attr(f, "Type") == "User").Select(f => SPContent.Attr(f, "Name")));

            IEnumerable<SPWeb> scope = new[] { this };
            if (webs != null && SPContent.Attr(webs, "Scope") == "SiteCollection") scope = Site.AllWebs;
            else if (webs != null && SPContent.Attr(webs, "Scope") == "Recursive") scope = Site.AllWebs.Where(w => SPContent.Under(w.ServerRelativeUrl, ServerRelativeUrl));

            List<string> ids = lists.Elements("List").Select(l => new Guid(SPContent.Attr(l, "ID")).ToString()).ToList();
            List<Tuple<SPList, XElement>> items = new List<Tuple<SPList, XElement>>();
            foreach (SPWeb web in scope)
            {
                foreach (SPList list in web.Lists.All)
                {
                    bool selected = ids.Count > 0 ? ids.Contains(list.ID.ToString())
                        : lists.Attribute("BaseType") != null ? SPContent.Attr(lists, "BaseType") == SPContent.Attr(list.Element, "basetype", "1")
                        : SPContent.Attr(lists, "ServerTemplate") == SPContent.Attr(list.Element, "template");
                    if (!selected) continue;
                    items.AddRange(list.Element.Elements("item").Where(i => Caml.Matches(caml.Element("Where"), list, i, userFields)).Select(i => Tuple.Create(list, i)));
                }
            }
            foreach (Tuple<SPList, XElement> item in Caml.Order(caml, items, userFields, query.RowLimit))
            {
                DataRow row = table.NewRow();
                foreach (string column in columns)
                {
                    row[column] = column == "ListId" ? item.Item1.ID.ToString("B").ToUpper()
                        : column == "WebId" ? item.Item1.ParentWeb.ID.ToString("B").ToUpper()
                        : item.Item1.FieldValue(item.Item2, column, userFields.Contains(column));
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike SharePoint's SPWeb, which releases the web's
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPListCollection
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web) { this.web = web; }

        internal IEnumerable<SPList> All { get { return web.Element.Elements("list").Select(l => new SPList(web, l)); } }

        public SPList this[Guid id]
        {
            get { return Find(l => l.ID == id, id.ToString()); }
        }

        public SPList this[string title]
        {
            get { return Find(l => l.Title == title, title); }
        }

        private SPList Find(Func<SPList, bool> match, string name)
        {
            SPList list = All.FirstOrDefault(match);
            if (list == null) throw new ArgumentException("List '" + name + "' does not exist at site with URL '" + web.Url + "'.");
            return list;
        }
    }

    public enum PAGETYPE
    {
        PAGE_DISPLAYFORM,
        PAGE_EDITFORM
    }

    public class SPForm
    {
        public string Url { get; internal set; }
    }

    public class SPFormCollection
    {
        private readonly SPList list;

        internal SPFormCollection(SPList list) { this.list = list; }

        public SPForm this[PAGETYPE type]
        {
            get { return new SPForm { Url = list.RootFolder.Url + "/Forms/" + (type == PAGETYPE.PAGE_EDITFORM ? "EditForm.aspx" : "DispForm.aspx") }; }
        }
    }

    public class SPFolder
    {
        public string Name { get; internal set; }
        public string Url { get; internal set; }
    }

    public class SPFile
    {
        public SPFolder ParentFolder { get; internal set; }
    }

    public class SPList
    {
        internal readonly XElement Element;

        internal SPList(SPWeb web, XElement element)
        {
            ParentWeb = web;
            Element = element;
        }

        public Guid ID { get { return new Guid(SPContent.Attr(Element, "id")); } }

        public string Title { get { return SPContent.Attr(Element, "title"); } }

        public SPWeb ParentWeb { get; private set; }

        public string ParentWebUrl { get { return ParentWeb.ServerRelativeUrl; } }

        // The folder of the list's files, relative to its web.
        public SPFolder RootFolder
        {
            get
            {
                string url = SPContent.Attr(Element, "folder", Title);
                return new SPFolder { Url = url, Name = url.Substring(url.LastIndexOf('/') + 1) };
            }
        }

        public SPFormCollection Forms { get { return new SPFormCollection(this); } }

        public SPListItemCollection Items { get { return new SPListItemCollection(this, Element.Elements().ToList()); } }

        public SPListItem GetItemById(int id)
        {
            return Items.GetItemById(id);
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement caml = Caml.Parse(query.Query);
            HashSet<string> none = new HashSet<string>();
            List<Tuple<SPList, XElement>> items = Element.Elements("item").Where(i => Caml.Matches(caml.Element("Where"), this, i, none)).Select(i => Tuple.Create(this, i)).ToList();
            return new SPListItemCollection(this, Caml.Order(caml, items, none, 0).Select(t => t.Item2).ToList());
        }

        // An empty "contributors" attribute lets every user add items.
        public bool DoesUserHavePermissions(SPBasePermissions permission)
        {
            return SPUser.IsIn(SPUser.Current, SPContent.Attr(Element, permission == SPBasePermissions.AddListItems ? "contributors" : "readers"));
        }

        // A field's value in the forms that GetSiteData returns: "ID;#path" for FileRef and
        // FileLeafRef, "ID;#Name" for user fields, the file extension for File_x0020_Type.
        internal string FieldValue(XElement item, string field, bool isUser)
        {
            string id = SPContent.Attr(item, "ID");
            string path = RootFolder.Url + "/" + SPContent.Attr(item, "file");
            if (ParentWebUrl != "/") path = ParentWebUrl.Substring(1) + "/" + path;
            switch (field)
            {
                case "FileRef": return id + ";#" + path;
                case "FileLeafRef": return id + ";#" + path.Substring(path.LastIndexOf('/') + 1);
                case "File_x0020_Type": return Path.GetExtension(path).TrimStart('.');
                case "ContentType": return SPContent.Attr(item, field, "Document");
            }
            string value = SPContent.Attr(item, field);
            if (isUser && value != "")
            {
                SPUser user = SPUser.Find(value);
                return value + ";#" + (user == null ? "" : user.Name);
            }
            return value;
        }
    }

    public class SPListItemCollection
    {
        private readonly SPList list;
        private readonly List<XElement> items;

        internal SPListItemCollection(SPList list, List<XElement> items)
        {
            this.list = list;
            this.items = items;
        }

        public int Count { get { return items.Count; } }

        public SPListItem GetItemById(int id)
        {
            XElement item = items.FirstOrDefault(i => SPContent.Attr(i, "ID", SPContent.Attr(i, "id")) == id.ToString());
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return new SPListItem(list, item);
        }
    }

    public class SPListItem
    {
        private readonly SPList list;
        private readonly XElement element;

        internal SPListItem(SPList list, XElement element)
        {
            this.list = list;
            this.element = element;
        }

        public object this[string field]
        {
            // Every field comes back as the attribute's string, or null when there is none,
            // whereas SharePoint returns typed values such as numbers, dates or lookups.
            get { XAttribute a = element.Attribute(field); return a == null ? null : a.Value; }
        }

        // The item's file, relative to its web.
        public string Url { get { return list.RootFolder.Url + "/" + SPContent.Attr(element, "file"); } }

        public SPFile File
        {
            get
            {
                string folder = Url.Substring(0, Url.LastIndexOf('/'));
                return new SPFile { ParentFolder = new SPFolder { Url = folder, Name = folder.Substring(folder.LastIndexOf('/') + 1) } };
            }
        }

        // An empty "readers" attribute lets every user read the item.
        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permission)
        {
            // The user and the permission argument matter only through the item's "readers"
            // attribute. Any permission is granted when the user is listed there, or when the
            // attribute is empty. SharePoint checks the named permission against the item's roles.
            return SPUser.IsIn(user, SPContent.Attr(element, "readers"));
        }
    }

    public enum SPQueryThrottleOption
    {
        Default,
        Override
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public class SPSiteDataQuery
    {
        public string ViewFields { get; set; }
        public string Lists { get; set; }
        public string Webs { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public SPQueryThrottleOption QueryThrottleMode { get; set; }
    }

    // The CAML that the web part writes: Where with Eq, Neq, Contains, And, Or; OrderBy; a row limit.
    internal static class Caml
    {
        public static XElement Parse(string caml)
        {
            return XElement.Parse("<caml>" + (caml ?? "") + "</caml>");
        }

        public static bool Matches(XElement condition, SPList list, XElement item, HashSet<string> userFields)
        {
            if (condition == null) return true;
            List<XElement> parts = condition.Elements().ToList();
            switch (condition.Name.LocalName)
            {
                case "Where": return parts.All(p => Matches(p, list, item, userFields));
                case "And": return parts.All(p => Matches(p, list, item, userFields));
                case "Or": return parts.Any(p => Matches(p, list, item, userFields));
            }
            string field = SPContent.Attr(condition.Element("FieldRef"), "Name");
            string expected = condition.Element("Value") == null ? "" : condition.Element("Value").Value;
            string value = list.FieldValue(item, field, userFields.Contains(field));
            if (condition.Element("Value") != null && SPContent.Attr(condition.Element("Value"), "Type") == "Boolean")
                value = value == "True" || value == "1" ? "1" : "0";
            bool equal = Same(value, expected) || (value.Contains(";#") && Same(value.Substring(value.IndexOf(";#") + 2), expected));
            switch (condition.Name.LocalName)
            {
                case "Eq": return equal;
                case "Neq": return !equal;
                case "Contains": return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // Any other CAML comparison, such as Geq, Lt or IsNull, throws NotSupportedException
            // in this stub, while SharePoint evaluates them.
            throw new NotSupportedException("CAML element " + condition.Name.LocalName + " is not supported.");
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static IEnumerable<Tuple<SPList, XElement>> Order(XElement caml, List<Tuple<SPList, XElement>> items, HashSet<string> userFields, uint rowLimit)
        {
            IEnumerable<Tuple<SPList, XElement>> ordered = items;
            XElement orderBy = caml.Element("OrderBy");
            if (orderBy != null)
            {
                foreach (XElement field in orderBy.Elements("FieldRef").Reverse())
                {
                    string name = SPContent.Attr(field, "Name");
                    Func<Tuple<SPList, XElement>, string> key = t => SortKey(t.Item1.FieldValue(t.Item2, name, userFields.Contains(name)));
                    // Every column is sorted as text here, ignoring case, so "10" comes before
                    // "9". SharePoint sorts number and date columns by value.
                    ordered = SPContent.Attr(field, "Ascending", "TRUE").ToUpper() == "FALSE"
                        ? ordered.OrderByDescending(key, StringComparer.OrdinalIgnoreCase).ToList()
                        : ordered.OrderBy(key, StringComparer.OrdinalIgnoreCase).ToList();
                }
            }
            return rowLimit > 0 ? ordered.Take((int)rowLimit) : ordered;
        }

        private static string SortKey(string value)
        {
            return value.Contains(";#") ? value.Substring(value.IndexOf(";#") + 2) : value;
        }
    }
}

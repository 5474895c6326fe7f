// Stand-in for the Web Parts pieces that Mono's System.Web lacks (WebPartManager, ConnectionConsumerAttribute
// and a zone), doing the host's part for the parts on a page: personalization of the properties that a part
// changes itself (kept in App_Data/personalization.xml), connections from provider to consumer methods,
// the edit mode of the tool pane (?ToolPaneView=2) with the parts' editor parts, and a zone that renders its
// parts' contents inside its own chrome, because Mono's WebPart cannot render itself.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Xml.Linq;

namespace System.Web.UI.WebControls.WebParts
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName) { DisplayName = displayName; }

        public ConnectionConsumerAttribute(string displayName, string id) : this(displayName) { ID = id; }

        public string DisplayName { get; private set; }
        public string ID { get; private set; }
        public bool AllowsMultipleConnections { get; set; }
    }

    public class WebPartManager : Control
    {
        public const string BrowseDisplayMode = "Browse";
        public const string EditDisplayMode = "Edit";

        private readonly Dictionary<WebPart, Dictionary<PropertyInfo, object>> loaded = new Dictionary<WebPart, Dictionary<PropertyInfo, object>>();

        public string DisplayMode
        {
            get { return Page.Request.QueryString["ToolPaneView"] == "2" ? EditDisplayMode : BrowseDisplayMode; }
        }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        internal IEnumerable<WebPart> WebParts
        {
            get { return Page.Controls.Cast<Control>().SelectMany(Descendants).OfType<WebPart>(); }
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(Descendants));
        }

        private string StoreFile { get { return HostingEnvironment.MapPath("~/App_Data/personalization.xml"); } }

        private string Key(WebPart part) { return Page.Request.Path.ToLower() + "|" + part.ID; }

        private XElement Saved(XElement store, WebPart part)
        {
            return store.Elements("part").FirstOrDefault(p => (string)p.Attribute("key") == Key(part));
        }

        private static IEnumerable<PropertyInfo> Personalizable(WebPart part)
        {
            return part.GetType().GetProperties().Where(p => p.IsDefined(typeof(PersonalizableAttribute), true) && p.CanWrite);
        }

        // The stored values go back to each part before it runs.
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
            XElement store = File.Exists(StoreFile) ? XElement.Load(StoreFile) : new XElement("personalization");
            foreach (WebPart part in WebParts)
            {
                XElement saved = Saved(store, part);
                Dictionary<PropertyInfo, object> values = new Dictionary<PropertyInfo, object>();
                foreach (PropertyInfo property in Personalizable(part))
                {
                    XAttribute value = saved == null ? null : saved.Attribute(property.Name);
                    if (value != null) property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value.Value), null);
                    values[property] = property.GetValue(part, null);
                }
                loaded[part] = values;
            }
            Page.LoadComplete += delegate { Connect(); };
            Page.PreRenderComplete += delegate { Save(store); };
        }

        // Each provider is handed to the consumer methods that take an interface it implements.
        private void Connect()
        {
            foreach (WebPart consumer in WebParts)
            {
                foreach (MethodInfo method in consumer.GetType().GetMethods())
                {
                    ConnectionConsumerAttribute point = (ConnectionConsumerAttribute)method.GetCustomAttributes(typeof(ConnectionConsumerAttribute), true).FirstOrDefault();
                    if (point == null) continue;
                    Type type = method.GetParameters()[0].ParameterType;
                    IEnumerable<WebPart> providers = WebParts.Where(p => p != consumer && type.IsInstanceOfType(p));
                    foreach (WebPart provider in point.AllowsMultipleConnections ? providers : providers.Take(1))
                        method.Invoke(consumer, new object[] { provider });
                }
            }
        }

        // What a part changed in its properties while it ran is kept for its next request.
        private void Save(XElement store)
        {
            bool dirty = false;
            foreach (KeyValuePair<WebPart, Dictionary<PropertyInfo, object>> part in loaded)
            {
                foreach (KeyValuePair<PropertyInfo, object> value in part.Value)
                {
                    object now = value.Key.GetValue(part.Key, null);
                    if (Equals(now, value.Value)) continue;
                    XElement saved = Saved(store, part.Key);
                    if (saved == null) store.Add(saved = new XElement("part", new XAttribute("key", Key(part.Key))));
                    saved.SetAttributeValue(value.Key.Name, TypeDescriptor.GetConverter(value.Key.PropertyType).ConvertToInvariantString(now));
                    dirty = true;
                }
            }
            if (!dirty) return;
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            store.Save(StoreFile);
        }
    }

    [ParseChildren(false)]
    [PersistChildren(true)]
    public class WebPartZone : Control
    {
        private static readonly MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo childControls = typeof(Control).GetField("_controls", BindingFlags.Instance | BindingFlags.NonPublic);

        // Mono's Part keeps its child controls apart from Control's own list, so the page would neither
        // run nor render them; the zone hands Part's list to Control.
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            foreach (WebPart part in Controls.OfType<WebPart>()) childControls.SetValue(part, part.Controls);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class='ms-webpartzone' id='" + ClientID + "'>");
            foreach (Control control in Controls)
            {
                WebPart part = control as WebPart;
                if (part == null)
                {
                    control.RenderControl(writer);
                    continue;
                }
                if (part.Hidden) continue;
                writer.Write("<div class='ms-webpart-chrome'>");
                if (part.Title != "") writer.Write("<h2 class='ms-webpart-titleText'>" + HttpUtility.HtmlEncode(part.Title) + "</h2>");
                writer.Write("<div id='" + part.ClientID + "' class='" + HttpUtility.HtmlAttributeEncode(part.CssClass) + "'>");
                renderContents.Invoke(part, new object[] { writer });
                writer.Write("</div>");
                // In edit mode the tool pane shows the part's editor parts beside it.
                MethodInfo createEditorParts = part.GetType().GetMethod("CreateEditorParts", Type.EmptyTypes);
                WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
                if (createEditorParts != null && manager != null && manager.DisplayMode == WebPartManager.EditDisplayMode)
                {
                    writer.Write("<div class='ms-ToolPaneBody'>");
                    foreach (EditorPart editor in (EditorPartCollection)createEditorParts.Invoke(part, null)) editor.RenderControl(writer);
                    writer.Write("</div>");
                }
                writer.Write("</div>");
            }
            writer.Write("</div>");
        }
    }
}

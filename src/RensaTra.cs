/*
 * An ASP.NET web part, built against the SharePoint libraries, that keeps its display and query
 * settings as personalizable properties editable in the tool pane. Each property is a plain getter
 * and setter over a backing field, with no validation. CreateEditorParts supplies a custom editor
 * part, and two consumer connection points accept filter-value providers and a single field
 * provider. The pager, filter and reload click handlers render nothing. They update shared state
 * (pageNbr, the hidden page field, filterSubmitted, reloadClicked) and append trace text to dmp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

namespace SeltaNia {
    public partial class RensaTra : System.Web.UI.WebControls.WebParts.WebPart {
        
        /// <summary>
        /// Overall document limit as entered in the tool pane. The setter stores any int, including
        /// zero or negative values, without clamping, so range checks have to happen wherever the
        /// value is read.
        /// </summary>
        [WebDescription("Enter the number of documents to be displayed")]
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Nbr. of Documents")]
        public int NbrItems {
            get {
                return this._NbrItems;
            }
            set {
                this._NbrItems = value;
            }
        }
        
        /// <summary>
        /// Per-site limit, kept in its own field apart from NbrItems and NbrItemsPerLibrary.
        /// Nothing here keeps the three counts consistent, so a per-site value of 50 can be saved
        /// alongside an overall value of 10.
        /// </summary>
        [WebBrowsable(true)]
        [WebDisplayName("Nbr. of Documents per Site")]
        [Personalizable(true)]
        [WebDescription("Enter the number of documents per site to be displayed")]
        public int NbrItemsPerSite {
            get {
                return this._NbrItemsPerSite;
            }
            set {
                this._NbrItemsPerSite = value;
            }
        }
        
        [WebBrowsable(true)]
        [WebDisplayName("Nbr. of Documents per Library")]
        [WebDescription("Enter the number of documents per library to be displayed")]
        [Personalizable(true)]
        public int NbrItemsPerLibrary {
            get {
                return this._NbrItemsPerLibrary;
            }
            set {
                this._NbrItemsPerLibrary = value;
            }
        }
        
        /// <summary>
        /// Writes _GroupBySites, which is protected like _TableLayout, so a derived class can
        /// change it directly without going through this setter.
        /// </summary>
        [WebDisplayName("Group Results by Site")]
        [WebBrowsable(true)]
        [Personalizable(true)]
        [WebDescription("either show a flat document list or group the documents by sites")]
        public bool GroupBySites {
            get {
                return this._GroupBySites;
            }
            set {
                this._GroupBySites = value;
            }
        }
        
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Display Results in Grid")]
        [WebDescription("optionally show the results in a grid layout")]
        public bool TableLayout {
            get {
                return this._TableLayout;
            }
            set {
                this._TableLayout = value;
            }
        }
        
        /// <summary>
        /// Stores the column list exactly as typed. This property does no splitting, trimming or
        /// case folding, so separators and whitespace are kept verbatim for whatever parses it.
        /// </summary>
        [WebBrowsable(true)]
        [Personalizable(true)]
        [WebDisplayName("Search Filter(s)")]
        [WebDescription("Enter the column name(s) for interactive searching")]
        public string SearchFilter {
            get {
                return this._SearchFilter;
            }
            set {
                this._SearchFilter = value;
            }
        }
     
        /// <summary>
        /// Holds the filter expression text unchanged. An empty or null value is stored as is
        /// rather than being replaced with a default.
        /// </summary>
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Property Filter")]
        [WebDescription("Enter the optional Property Filter expression for filtering")]
        public string PropertyFilter {
            get {
                return this._PropertyFilter;
            }
            set {
                this._PropertyFilter = value;
            }
        }
        
        [WebDescription("Enter the optional web part CSS styles")]
        [WebDisplayName("Web Part CSS Style")]
        [Personalizable(true)]
        [WebBrowsable(true)]
        public string ItemStyle {
            get {
                return this._ItemStyle;
            }
            set {
                this._ItemStyle = value;
            }
        }
        
        [Personalizable(true)]
        [WebDescription("optionally display a custom web part header")]
        [WebBrowsable(true)]
        [WebDisplayName("Header")]
        public string Header {
            get {
                return this._Header;
            }
            set {
                this._Header = value;
            }
        }
        
        [WebBrowsable(true)]
        [Personalizable(true)]
        [WebDescription("optionally display a custom web part footer")]
        [WebDisplayName("Footer")]
        public string Footer {
            get {
                return this._Footer;
            }
            set {
                this._Footer = value;
            }
        }
     
        /// <summary>
        /// Writes the protected _PageSize field. The private pageSize field declared further down
        /// is a separate variable, and this setter does not touch it.
        /// </summary>
        [Personalizable(true)]
        [WebDescription("Enter the number of items per page to enable paging.\nEnter \'0\' to disable paging")]
        [WebBrowsable(true)]
        [WebDisplayName("Items per page")]
        public int PageSize {
            get {
                return this._PageSize;
            }
            set {
                this._PageSize = value;
            }
        }
        
        /// <summary>
        /// The tool pane shows this value under the label "Image Width" and calls 0 the default
        /// size. The property itself only stores the int unchanged in _ThumbnailHeight.
        /// </summary>
        [WebDescription("Enter the desired width of the User\'s thumnail image in pixels (0=default size)")]
        [Personalizable(true)]
        [WebDisplayName("Image Width")]
        [WebBrowsable(true)]
        public int ThumbnailHeight {
            get {
                return this._ThumbnailHeight;
            }
            set {
                this._ThumbnailHeight = value;
            }
        }
        
        [WebDescription("Use the specified default picture if no user picture is available")]
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Default Author Picture")]
        public string DefaultThumbnail {
            get {
                return this._DefaultThumbnail;
            }
            set {
                this._DefaultThumbnail = value;
            }
        }

        /// <summary>
        /// Holds a Pictures value that the tool pane user picks. Like the other settings, it is
        /// written straight to its backing field with no check on the chosen value.
        /// </summary>
        [WebDescription("select the type of pictures to show")]
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Display Pictures")]
        public Pictures ShowPictures {
            get {
                return this._ShowPictures;
            }
            set {
                this._ShowPictures = value;
            }
        }
        
        /// <summary>
        /// Sets the protected _ShowFileIcon. The private lowercase showFileIcon field is a
        /// different variable, so assigning through this property does not change it.
        /// </summary>
        [WebBrowsable(true)]
        [Personalizable(true)]
        [WebDescription("either display or suppress the icon asssigned to the file type")]
        [WebDisplayName("Display File Icon")]
        public bool ShowFileIcon {
            get {
                return this._ShowFileIcon;
            }
            set {
                this._ShowFileIcon = value;
            }
        }
        
        [Personalizable(true)]
        [WebDescription("either display or suppress the announcement author\'s name")]
        [WebBrowsable(true)]
        [WebDisplayName("Display Author Name")]
        public bool ShowAuthor {
            get {
                return this._ShowAuthor;
            }
            set {
                this._ShowAuthor = value;
            }
        }
        
        [WebDisplayName("Show Presence Icon")]
        [Personalizable(true)]
        [WebDescription("Show or hide the Author\'s presence icon")]
        [WebBrowsable(true)]
        public bool ShowPresence {
            get {
                return this._ShowPresence;
            }
            set {
                this._ShowPresence = value;
            }
        }
        
        /// <summary>
        /// ShowListName and ShowSiteName write _ShowListName and _ShowSiteName. The private
        /// showListName and showSiteName fields have near-identical names but are separate storage.
        /// </summary>
        [WebBrowsable(true)]
        [WebDisplayName("Display Library Name")]
        [WebDescription("either display or suppress the document libary name")]
        [Personalizable(true)]
        public bool ShowListName {
            get {
                return this._ShowListName;
            }
            set {
                this._ShowListName = value;
            }
        }
        
        [WebDescription("either display or suppress the site name")]
        [WebBrowsable(true)]
        [WebDisplayName("Display Site Name")]
        [Personalizable(true)]
        public bool ShowSiteName {
            get {
                return this._ShowSiteName;
            }
            set {
                this._ShowSiteName = value;
            }
        }
        
        [WebDescription("either display or suppress the hyperlinks to the site and the library")]
        [WebBrowsable(true)]
        [WebDisplayName("Enable Site/Library Links")]
        [Personalizable(true)]
        public bool SiteLibraryLinks {
            get {
                return this._SiteLibraryLinks;
            }
            set {
                this._SiteLibraryLinks = value;
            }
        }
        
        [WebBrowsable(true)]
        [WebDisplayName("Display Details")]
        [Personalizable(true)]
        [WebDescription("display the first 16 words of the item description")]
        public bool ShowDescription {
            get {
                return this._ShowDescription;
            }
            set {
                this._ShowDescription = value;
            }
        }
        
        [WebDisplayName("Display Publication Date")]
        [WebBrowsable(true)]
        [Personalizable(true)]
        [WebDescription("either display or suppress the announcement publication date")]
        public bool ShowDate {
            get {
                return this._ShowDate;
            }
            set {
                this._ShowDate = value;
            }
        }
        
        [WebBrowsable(true)]
        [WebDescription("either display the published Date as a date or a string")]
        [Personalizable(true)]
        [WebDisplayName("Display published Date as string")]
        public bool ShowTimeDelta {
            get {
                return this._ShowTimeDelta;
            }
            set {
                this._ShowTimeDelta = value;
            }
        }
        
        [WebBrowsable(true)]
        [WebDescription("display the \'New\' icon flag in the document title for new documents")]
        [WebDisplayName("Show \'New\' icon for new documents")]
        [Personalizable(true)]
        public bool NewFlag {
            get {
                return this._NewFlag;
            }
            set {
                this._NewFlag = value;
            }
        }
        
        [Personalizable(true)]
        [WebDescription("either display or suppress the document\'s file size")]
        [WebBrowsable(true)]
        [WebDisplayName("Display File Size")]
        public bool ShowFileSize {
            get {
                return this._ShowFileSize;
            }
            set {
                this._ShowFileSize = value;
            }
        }
        
        /// <summary>
        /// Office365Links and UseExcelViewer are independent booleans. Both can be true at the same
        /// time, and nothing in these setters decides which one takes precedence.
        /// </summary>
        [WebDescription("link the Word, Excel and Powerpoint documents to your Office365 web viewers")]
        [WebBrowsable(true)]
        [WebDisplayName("Link Documents to Office365")]
        [Personalizable(true)]
        public bool Office365Links {
            get {
                return this._Office365Links;
            }
            set {
                this._Office365Links = value;
            }
        }
        
        [Personalizable(true)]
        [WebDescription("link Excel files to the web viewer")]
        [WebDisplayName("Use Excel Viewer")]
        [WebBrowsable(true)]
        public bool UseExcelViewer {
            get {
                return this._UseExcelViewer;
            }
            set {
                this._UseExcelViewer = value;
            }
        }
        
        /// <summary>
        /// FilterNumber sets how many consumer parameters each connected filter provider is offered
        /// (20). FilterNamePrefix begins every parameter name that SetConsumerFilterConnection
        /// builds.
        /// </summary>
        const int FilterNumber = 20;
        const string FilterNamePrefix = "Filter Value ";
        
        /// <summary>
        /// DateColumn, TitleColumn and ListType each store a value of their own type chosen in the
        /// tool pane, written unchanged to the matching protected field.
        /// </summary>
        [Personalizable(true)]
        [WebDescription("select the date column to be used")]
        [WebBrowsable(true)]
        [WebDisplayName("Document Date Column")]
        public Dates DateColumn {
            get {
                return this._DateColumn;
            }
            set {
                this._DateColumn = value;
            }
        }
        
        [WebDisplayName("Document Title Column")]
        [Personalizable(true)]
        [WebDescription("select the title column to be used")]
        [WebBrowsable(true)]
        public TitleColumns TitleColumn {
            get {
                return this._TitleColumn;
            }
            set {
                this._TitleColumn = value;
            }
        }
        
        [WebDisplayName("Library Type")]
        [WebDescription("select the type of the document library")]
        [WebBrowsable(true)]
        [Personalizable(true)]
        public ListTypes ListType {
            get {
                return this._ListType;
            }
            set {
                this._ListType = value;
            }
        }
        
        /// <summary>
        /// Stores the site list text as entered. Any interpretation of an empty value happens
        /// wherever the string is read, not here.
        /// </summary>
        [WebDescription("Enter the sites to be included (leave empty to include all sites)")]
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Sites to be included")]
        public string IncludeSites {
            get {
                return this._IncludeSites;
            }
            set {
                this._IncludeSites = value;
            }
        }
        
        [WebBrowsable(true)]
        [WebDescription("Enter the document libraries to be excluded")]
        [Personalizable(true)]
        [WebDisplayName("Libraries to be excluded")]
        public string ExcludeLibraries {
            get {
                return this._ExcludeLibraries;
            }
            set {
                this._ExcludeLibraries = value;
            }
        }

        /// <summary>
        /// Category text is stored verbatim. Matching against document categories is not done by
        /// this property.
        /// </summary>
        [WebDescription("display only documents matching the given categories")]
        [WebBrowsable(true)]
        [Personalizable(true)]
        [WebDisplayName("Document Category")]
        public string Category {
            get {
                return this._Category;
            }
            set {
                this._Category = value;
            }
        }

        [WebDescription("optionally enter the name of the site collection(s) if the libraries are to be rolled-up in another site collection")]
        [WebDisplayName("Site Collection Name")]
        [Personalizable(true)]
        [WebBrowsable(true)]
        public string SiteName {
            get {
                return this._SiteName;
            }
            set {
                this._SiteName = value;
            }
        }
        
        [WebDescription("Roll up only document libraries defined in a subsite of the current site")]
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Search Subsites only")]
        public bool SubsitesOnly {
            get {
                return this._SubsitesOnly;
            }
            set {
                this._SubsitesOnly = value;
            }
        }
        
        [WebDescription("Either show or suppress document folders")]
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Show Folders")]
        public bool ShowFolders {
            get {
                return this._ShowFolders;
            }
            set {
                this._ShowFolders = value;
            }
        }
        
        [WebBrowsable(true)]
        [WebDescription("Do not show documents that have an empty Title field")]
        [WebDisplayName("Suppress documents w/out Title")]
        [Personalizable(true)]
        public bool SuppressEmptyTitles {
            get {
                return this._SuppressEmptyTitles;
            }
            set {
                this._SuppressEmptyTitles = value;
            }
        }
        
        /// <summary>
        /// Free-form options string, saved as typed with no parsing or validation in the setter.
        /// </summary>
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Options")]
        [WebDescription("Enter the optional web part options as needed")]
        public string Options {
            get {
                return this._Options;
            }
            set {
                this._Options = value;
            }
        }
        
        /// <summary>
        /// Retention time in minutes, stored unchanged in _CacheDuration. The private
        /// htmlCacheDuration and activeHtmlCache fields are separate variables that this setter
        /// does not update.
        /// </summary>
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDescription("Enter the cache retention time in minutes")]
        [WebDisplayName("Cache Retention Time")]
        public int CacheDuration {
            get {
                return this._CacheDuration;
            }
            set {
                this._CacheDuration = value;
            }
        }

        /// <summary>
        /// Because it is both personalizable and browsable, the key is saved with the web part's
        /// personalization data and edited in the tool pane like any other setting.
        /// </summary>
        [WebDisplayName("License Key")]
        [WebBrowsable(true)]
        [WebDescription("Enter your Product License Key")]
        [Personalizable(true)]
        public string LicenseKey {
            get {
                return this._LicenseKey;
            }
            set {
                this._LicenseKey = value;
            }
        }
        
        /// <summary>
        /// WebBrowsable(false) hides this value from the tool pane. It is still persisted through
        /// personalization, so only code can change it.
        /// </summary>
        [WebBrowsable(false)]
        [WebDisplayName("Install Date")]
        [Personalizable(true)]
        public System.DateTime InstallDate {
            get {
                return this._InstallDate;
            }
            set {
                this._InstallDate = value;
            }
        }
        
        /// <summary>
        /// Protected backing field for GroupBySites. It is distinct from the private groupBy flag
        /// declared below.
        /// </summary>
        protected bool _GroupBySites;

        protected bool _TableLayout;
	
        private int SPVersion;
	
        private bool paging;
	
        /// <summary>
        /// Current page index as moved by the pager handlers. PagerPrev_Click never lowers it below
        /// 0, and PagerNext_Click only raises it by one.
        /// </summary>
        private int pageNbr;
	
        /// <summary>
        /// Hidden form field whose Value carries the page number as a string. A HiddenField's value
        /// posts back with the form, so the pager handlers read it first to recover the page the
        /// browser last showed.
        /// </summary>
        private HiddenField tboxPageNbr;
	
        private bool isDisabled;
	
        private string[] sFilter;
	
        private string[] sPreset;
	
        private string[] sCompar;
	
        private string[] sOperat;
	
        /// <summary>
        /// Set to true by ReloadButton_Click. As a plain instance field it starts false for each
        /// new control instance, so it only reflects a click handled on that instance.
        /// </summary>
        private bool reloadClicked;
	
        /// <summary>
        /// Set to true by FilterButton_Click, with the same per-instance lifetime as reloadClicked.
        /// </summary>
        private bool filterSubmitted;
	
        /// <summary>
        /// When true, the click handlers add a "&lt;li&gt;" line to dmp. The connection handler
        /// writes to dmp whether or not this is set.
        /// </summary>
        private bool trace;
	
        private bool fullTrace;
	
        private bool wpEditing;
	
        private int htmlCacheDuration;
	
        private bool activeHtmlCache;
	
        private bool groupBy;
	
        private bool traceSuppressed;
	
        private int count;
	
        private int nbrLibraries;

        protected int _PageSize;
	
        protected Pictures _ShowPictures;
	
        protected bool _ShowFileIcon;
	
        protected bool _ShowPresence;
	
        protected bool _ShowListName;
	
        protected bool _ShowSiteName;
	
        protected bool _ShowDescription;
	
        protected bool _ShowFileSize;
	
        protected bool _Office365Links;
	
        protected bool _UseExcelViewer;
	
        protected Dates _DateColumn;
	
        protected TitleColumns _TitleColumn;
	
        protected ListTypes _ListType;

        protected bool _SubsitesOnly;
	
        protected bool _ShowFolders;
	
        protected bool _SuppressEmptyTitles;
	
        protected int _CacheDuration;
	
        protected DateTime _InstallDate;
	
        private bool collapseGroups;
	
        private int SPBuild;
	
        private bool customLayout;
	
        private bool showKPI;
	
        private bool isTile;
	
        private bool isSPFx;
	
        private int Licensed;
	
        private bool showSiteName;
	
        private bool showListName;

        private bool showFileSize;
	
        private bool showFileIcon;
	
        private bool tableLayout;
	
        private int pageSize;
	
        private Pictures showPictures;
	
        private bool hasTabs;

        /// <summary>
        /// Field provider handed to SetConnectionInterface, kept after its GetFieldValue call has
        /// been made.
        /// </summary>
        private IWebPartField myProvider;

        /// <summary>
        /// Builds a collection holding one MyEditor instance. Its ID is the web part's ID plus
        /// "_editorPart", so a part with ID "WebPart1" yields "WebPart1_editorPart". That makes the
        /// editor's ID unique per web part when several instances share a page.
        /// </summary>
        public virtual EditorPartCollection CreateEditorParts() {
            ArrayList oArrayList = new ArrayList();
            MyEditor ep = new MyEditor();
            ep.ID = (this.ID + "_editorPart");
            oArrayList.Add(ep);
            return new EditorPartCollection(oArrayList);
        }

        /// <summary>
        /// Consumer endpoint for IFilterValues providers. AllowsMultipleConnections lets several
        /// providers connect, and each call appends its provider to filterProviders. For a non-null
        /// provider, it then declares FilterNumber parameters that each accept single, multiple and
        /// "all" values.
        /// </summary>
        [ConnectionConsumer("Filter Values", "AEListSearchFilterValuesProvider", AllowsMultipleConnections = true)]
        public void SetConsumerFilterConnection(IFilterValues filterProvider) {
            dmp += "<li>Set Consumer Filter Connection, Set Consumer Parameters (IFilterValues)";
            filterProviders.Add(filterProvider);
            if (filterProvider != null) {
                List<ConsumerParameter> parameters = new List<ConsumerParameter>();
                for (int i = 1; (i <= FilterNumber); i++) {
                    // string.Concat inserts literal braces here rather than formatting, so i = 3
                    // gives the name "Filter Value {3}". The loop runs from 1 to 20 inclusive,
                    // producing "Filter Value {1}" through "Filter Value {20}".
                    parameters.Add(new ConsumerParameter(string.Concat(FilterNamePrefix, "{", i,
                                        "}"), (ConsumerParameterCapabilities.SupportsSingleValue | ConsumerParameterCapabilities.SupportsMultipleValues | ConsumerParameterCapabilities.SupportsAllValue)));
                }
                // The parameter list is wrapped in a ReadOnlyCollection because
                // SetConsumerParameters takes that type. The same 20 definitions are sent to every
                // connected provider.
                filterProvider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(parameters));
            }
        }

        /// <summary>
        /// Callback passed to GetFieldValue. A null value is ignored and leaves myConnField as it
        /// was. Otherwise the value is cast to string, so a provider supplying a non-string object
        /// causes an InvalidCastException.
        /// </summary>
        private void ReceiveField(object objField) {
            if ((objField != null)) {
                myConnField = ((string)(objField));
            }
        }

        /// <summary>
        /// Consumer endpoint for a single IWebPartField provider. It stores the provider in
        /// myProvider and immediately asks for the field value, which arrives through ReceiveField.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider) {
            myProvider = provider;
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }

        /// <summary>
        /// Moves back one page. If the hidden field holds text, int.Parse turns it into pageNbr
        /// first, and text that is not an integer throws a FormatException. An empty field leaves
        /// the current pageNbr in use.
        /// </summary>
        private void PagerPrev_Click(object sender, EventArgs e) {
            if (!(string.IsNullOrEmpty(tboxPageNbr.Value))) {
                pageNbr = int.Parse(tboxPageNbr.Value);
            }
            // Only decrements from above zero. A hidden value of "2" becomes pageNbr 1 and is
            // written back as "1", while a value of "0" stays 0 and the hidden field is left as it
            // was.
            if ((pageNbr > 0)) {
                pageNbr--;
                tboxPageNbr.Value = pageNbr.ToString();
            }
        }

        /// <summary>
        /// Moves forward one page after reading the hidden field the same way PagerPrev_Click does.
        /// A value of "3" becomes 4 and is written back as "4". This handler sets no upper limit of
        /// its own.
        /// </summary>
        private void PagerNext_Click(object sender, EventArgs e) {
            if (!(string.IsNullOrEmpty(tboxPageNbr.Value))) {
                pageNbr = int.Parse(tboxPageNbr.Value);
            }
            pageNbr = (pageNbr + 1);
            tboxPageNbr.Value = pageNbr.ToString();
        }

        /// <summary>
        /// Only records that the filter button was pressed, with an optional trace line. No
        /// filtering happens in this handler.
        /// </summary>
        protected void FilterButton_Click(object sender, System.EventArgs e) {
            if (trace) {
                dmp += "<li><b>FilterButtonClicked</b>";
            }
            filterSubmitted = true;
        }

        /// <summary>
        /// Only sets reloadClicked, plus a trace line when trace is on. The handler does not reload
        /// any data itself.
        /// </summary>
        protected void ReloadButton_Click(object sender, System.EventArgs e) {
            if (trace) {
                dmp += "<li><b>ReloadButtonClicked</b>";
            }
            reloadClicked = true;
        }
    }
}

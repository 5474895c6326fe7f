/*
 * Keeps the web part's settings and rollup state as private fields and shares them with
 * SiteDataRollup, a nested class that holds a reference back to the part. getSubSites rolls up one
 * site collection by building a SiteDataRollup for it and running Execute. FindSites fills
 * siteCollections with the URLs of those site collections in the current web application that
 * start with siteName. As the existing comments say, OnPreRender has to set the settings before
 * SiteDataRollup reads them.
 */
using System;
using System.Collections;
using System.Data;
using Microsoft.SharePoint;

namespace SeltaNia
{
    public partial class RensaTra : System.Web.UI.WebControls.WebParts.WebPart
    {
        // *** SETTINGS computed by OnPreRender and read by SiteDataRollup ***
        private string ItemTemplate;
        private int nbrDocItems;
        private bool groupBySites;
        private ListTypes listType;
        private string webLCID;
        private string author;
        private string pictureStyle;
        private string titleCSS;
        private bool checkFileAccess;
        private string extraColumnFormat;
        private string extraColumnFormat2;
        private string extraColumnPostfix;
        private bool showFolderPath;
        private bool officeWebApps;
        private bool groupByLibraries;
        private bool suppressFileExtension;
        private string groupByCustomColumn;
        private bool groupByCustom;
        private string linkTarget;
        private int newFlagDays;
        private bool openInfopathInBrowser;
        private string footerStyle;
        private string bodyStyle;
        private bool bigFileIcon;
        private int editProperties;
        private bool showComments;
        private bool rootFilesOnly;
        private string folderContentType;
        private bool fabricIcons;
        private string boolYes;
        private string boolNo;
        private bool skipSiteAssets;
        private int previewW;
        private int previewH;
        private float scale;
        private string mailDocument;
        private string mailFrom;
        private string mailTo;
        private string mailSubj;
        private string mailBody;
        private string mailText;

        // *** QUERY and the state of the rollup, shared with SiteDataRollup ***
        private SPSite mySite;
        private string siteName;
        private ArrayList siteCollections;
        private bool multipleSiteCollections;
        private string docTitle;
        private string descriptionField;
        private string listID;
        private bool showDescription;
        private bool descriptionRichText;
        private string maxNbrOfLists;
        private bool hasIncludes;
        private string[] includes;
        private bool hasExcludes;
        private string[] excludes;
        private string propertyFilter;
        private bool checkOutUser;
        private bool taxonKeyword;
        private SPSiteDataQuery query;
        private ArrayList dateColumns;
        private string defaultThumb;
        private string picColumn;
        private string dateField;
        private ArrayList Sites;
        private ArrayList Libraries;
        private string topline;
        private string thumbSize;
        private DataView dataView;
        private ArrayList rows;
        private string[] rowDates;
        private int pCount;
        private string imagePath;
        private bool resetCache;
        private bool showAuthor;
        private int nbrItemsPerSite;
        private int nbrItemsPerLibrary;
        private string ulOpen;
        private string ulClose;
        private string td;
        private SPUser user;
        private TitleColumns titleColumn;

        /// <summary>
        /// SiteDataRollup reads the settings of the web part through settings.part.
        /// </summary>
        private RensaTra part
        {
            // Returns the part itself, so settings.part and settings are the same object.
            get { return this; }
        }

        /// <summary>
        /// Rolls up the documents of one site collection ("current", "current/{list template}" or a URL).
        /// </summary>
        private void getSubSites(string siteColl)
        {
            // Each call builds a fresh SiteDataRollup bound to this part and to siteColl and runs
            // it at once. Per call, only siteColl changes; everything else the rollup reaches goes
            // through this part's fields.
            new SiteDataRollup(this, siteColl).Execute();
        }

        /// <summary>
        /// Collects the site collections whose URL starts with siteName.
        /// </summary>
        private void FindSites()
        {
            // Walks every site collection of the current web application. Each SPSite the
            // enumeration yields is disposed below, whether it matches or not, so only its URL
            // string is kept.
            foreach (SPSite site in SPContext.Current.Site.WebApplication.Sites)
            {
                if (site.Url.StartsWith(siteName, StringComparison.OrdinalIgnoreCase))
                {
                    // When trace is set, each matching URL is appended to the dmp text as an HTML
                    // line.
                    if (trace) dmp += "<br>adding Sitecoll:" + site.Url;
                    siteCollections.Add(site.Url);
                }
                // The site is disposed only after its Url has been read and stored.
                site.Dispose();
            }
        }

        private sealed partial class SiteDataRollup
        {
            private readonly RensaTra source;
            private readonly RensaTra settings;
            private readonly string siteColl;

            /// <summary>
            /// The part is stored twice, as source and as settings, so both names refer to the same
            /// web part.
            /// </summary>
            public SiteDataRollup(RensaTra part, string siteColl)
            {
                this.source = part;
                this.settings = part;
                this.siteColl = siteColl;
            }
        }
    }
}

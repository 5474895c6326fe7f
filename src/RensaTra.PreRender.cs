/*
 * Builds the web part's document query at pre-render time from four sources: its own properties,
 * application settings, a pipe-separated options string and, in tile mode, query-string values
 * that override the properties. A license key is looked up first, and processing stops early when
 * the part is disabled, when a cached HTML copy is active, when no valid license is found outside
 * tile mode, or when a required connected filter value is missing. Otherwise it fills many
 * instance fields (flags, markup fragments, view fields, CAML) and sets up an SPSiteDataQuery. It
 * then calls getSubSites under elevated privileges once per selected site collection. When several
 * site collections are involved, the collected rows are merged afterwards by their sort keys.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using System;
using System.IO;
using System.Collections;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace SeltaNia
{
	public partial class RensaTra : System.Web.UI.WebControls.WebParts.WebPart
	{

        /// <summary>
        /// Runs once per request before rendering. Each early return leaves later fields at
        /// whatever earlier code assigned. From the main try block on, any exception replaces lit
        /// with an "Error:" message instead of leaving the method.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            // A disabled part sets nothing else, not even its CSS class.
            if (isDisabled) return;
            // Trace output is collected as HTML in dmp; every later trace line is appended only
            // while trace is true.
            if (trace) dmp += "<br><b>PRERENDER</b>";


            // *** LICENSE *********************************************************************************
            //
            string lk = _LicenseKey;
            // Key lookup order is the property, then the AEDR setting, then the AEWB setting; the
            // first non-empty value wins and later steps may still fill lk from a file or the URL.
            if (string.IsNullOrEmpty(lk)) lk = System.Configuration.ConfigurationSettings.AppSettings["AEDR"];
            if (string.IsNullOrEmpty(lk)) lk = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
            // A part that has no key and no stored install date is stamped with the current time.
            // This only happens outside tile mode.
            if (!isTile && this.InstallDate == DateTime.MinValue && string.IsNullOrEmpty(lk))
            {
                try
                {
                    bool HasManager = false;
                    // The manager is null on pages without one, so both the edit-mode check and
                    // the personalization save are skipped then.
                    System.Web.UI.WebControls.WebParts.WebPartManager wpm = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager((Page));
                    if (wpm != null) HasManager = true;
                    if (HasManager)
                    {
                        // wpEditing is only ever set to true here, and only when the page is in
                        // edit display mode.
                        if (wpm.DisplayMode == System.Web.UI.WebControls.WebParts.WebPartManager.EditDisplayMode)
                            this.wpEditing = true;
                    }
                    // The date is stored before any personalization call, so it is set on the
                    // instance even if saving is not possible.
                    this.InstallDate = DateTime.Now;
                    // SetPersonalizationDirty marks the part's personalization data as changed, so
                    // the new InstallDate gets persisted.
                    if (HasManager)
                        this.SetPersonalizationDirty();
                }
                catch (Exception ex)
                {
                    // A failure is shown in the output but does not stop pre-render.
                    lit += "Web Part Manager:" + ex.Message;
                }
            }

            // *** APPLY CSS ********************************************************************************
            //
            this.CssClass = "AEDR AEWebpart";


            // *** NBR ITEMS *******************************************************************************
            //
            nbrDocItems = _NbrItems;
            // In tile mode a "count" query-string value replaces the configured item count;
            // int.Parse throws on non-numeric text.
            if (isTile && System.Web.HttpContext.Current.Request.QueryString["count"] != null) nbrDocItems = int.Parse(System.Web.HttpContext.Current.Request.QueryString["count"]);
            // A negative count means "take the number from the connection". A numeric connected
            // value such as "12" gives 12. With no connected value the sign is dropped, so -5
            // becomes 5. A non-numeric connected value leaves the count negative.
            if (nbrDocItems < 0)
            {
                if (!string.IsNullOrEmpty(myConnField))
                {
                    int i = 0;
                    if (int.TryParse(myConnField, out i))
                        nbrDocItems = i;
                }
                else
                    nbrDocItems = -nbrDocItems;
            }


            // ***** Determine Release (2013 v15.0.0.0, 2016 v16.0.0.0, 2019 v16.0.10000) ***************
            //
            SPVersion = SPBuild = SPFarm.Local.BuildVersion.Major;
            // The chained assignment above briefly gives SPBuild the major number; this line
            // replaces it with the build number.
            SPBuild = SPFarm.Local.BuildVersion.Build;


            // *** SET LOCALE ****************************************************************************
            //
            webLCID = (SPContext.Current.Web.Language).ToString();
            // The AE_LCID application setting, when present, overrides the web's language, which
            // affects the folder content type name chosen below.
            String appLCID = System.Configuration.ConfigurationSettings.AppSettings["AE_LCID"];
            if (!string.IsNullOrEmpty(appLCID)) webLCID = appLCID;
            if (trace) this.dmp += "<li>Locale ID=" + webLCID;

            // *** SET OPTIONAL APP SETTINGS *************************************************************
            //
            author = System.Configuration.ConfigurationSettings.AppSettings["AEDR_Author"];
            pictureStyle = System.Configuration.ConfigurationSettings.AppSettings["AEDR_PictureStyle"];
            titleCSS = "";
            // Bold titles are applied by default only on versions below 15; a "titlecss" option or
            // table layout replaces this.
            if (SPVersion < 15) titleCSS = " style='font-weight:bold'";


            // *** OPTIONS *******************************************************************************
            //
            string sortby = "";
            // Everything from here to the options loop resets per-request settings to their
            // defaults, so options only need to name what they change.
            checkFileAccess = true;
            extraColumnFormat = "";
            extraColumnFormat2 = "";
            extraColumnPostfix = "";
            bool throttling = true;
            string rowLimit = System.Configuration.ConfigurationSettings.AppSettings["AEDR_RowLimit"];
            string listLimit = System.Configuration.ConfigurationSettings.AppSettings["AEDR_MaxListLimit"];
            string BaseType = "";
            showFolderPath = false;
            officeWebApps = false;
            groupByLibraries = false;
            suppressFileExtension = false;
            string leftMargin = "0";
            string description = "";
            groupByCustomColumn = "";
            groupByCustom = false;
            linkTarget = " target=_top";
            newFlagDays = 3;
            string newFlagSetting = System.Configuration.ConfigurationSettings.AppSettings["AE_NewFlag"];
            // AE_NewFlag sets the default day count and the "newflag" option can still override
            // it; both use int.Parse.
            if (!string.IsNullOrEmpty(newFlagSetting)) newFlagDays = int.Parse(newFlagSetting);
            openInfopathInBrowser = false;
            ItemTemplate = "";
            footerStyle = System.Configuration.ConfigurationSettings.AppSettings["AEDR_FooterStyle"];
            bodyStyle = System.Configuration.ConfigurationSettings.AppSettings["AEDR_BodyStyle"];
            bigFileIcon = false;
            editProperties = 0;
            showComments = false;
            rootFilesOnly = false;
            bool cacheByUser = false;
            noPosts = System.Configuration.ConfigurationSettings.AppSettings["AEDR_NoResults"];
            // The fallback text is used when neither the AEDR_NoResults setting nor a "noresults"
            // option supplies one.
            if (string.IsNullOrEmpty(noPosts)) noPosts = "No documents found.";
            string CustomCaml = "";
            folderContentType = "Folder";
            // Folder items are excluded by content type name, so German-language webs (LCID 1031)
            // need the localized name "Ordner".
            if (webLCID == "1031") folderContentType = "Ordner";
            fabricIcons = true;
            boolYes = "Yes";
            boolNo = "No";

            string options = _Options;
            skipSiteAssets = false;
            previewW = 180;
            previewH = 200;
            scale = 1.0f;
            mailDocument = "";
            mailFrom = "";
            mailTo = "";
            mailSubj = "Your document";
            mailBody = "";
            mailText = "";

            // Tiles skip site assets by default, but a later "siteassets=1" option turns that off
            // again.
            if (isTile) skipSiteAssets = true;

            // In tile mode a query-string options value replaces the stored options string
            // entirely rather than merging with it.
            if (isTile && System.Web.HttpContext.Current.Request.QueryString["options"] != null) 
                options = System.Web.HttpContext.Current.Request.QueryString["options"];

            // Options are "name=value" pairs separated by "|", for example
            // "sortby=Name|newflag=7". A pair without "=", or with "=" as its first character, is
            // treated as a name with an empty value.
            foreach (string pair in options.Split('|')) {
                string s1 = pair;
                string s2 = "";
                int p = s1.IndexOf("=");
                if (p > 0) { s2 = s1.Substring(p + 1); s1 = s1.Substring(0, p); }
                // Names are matched case-insensitively and values are kept as written. Unknown
                // names are ignored.
                switch (s1.ToLower())
                {
                    case "body": description = s2; break;
                    case "author": author = s2; break;
                    case "sortby": sortby = s2; break;
                    case "picturecss": pictureStyle = s2; break;
                    // This value goes into an HTML attribute, so it is attribute-encoded and
                    // wrapped in a style attribute.
                    case "titlecss": titleCSS = " style='" + System.Web.HttpUtility.HtmlAttributeEncode(s2) + "'";	break;
                    case "headercss": headerCSS = s2; break;
                    // Most boolean options are true only for the exact value "1"; any other value,
                    // including an empty one, turns them off.
                    case "checkfileaccess": checkFileAccess = (s2 == "1"); break;
                    // Only "throttle=0" sets throttling, which later makes the query override list
                    // throttling. Any other value leaves the normal limits in place.
                    case "throttle": throttling = (s2 == "0"); break;
                    case "rowlimit": rowLimit = s2; break;
                    case "listlimit": listLimit = s2; break;
                    case "basetype": BaseType = s2; break;
                    // Format is "Column:Format/Postfix". For example, "Price:N2/ EUR" gives column
                    // "Price", format "N2" and postfix " EUR".
                    case "extracolumn": 
                        extraColumn = s2;
                        p = extraColumn.IndexOf(":");
                        if (p > 0) { extraColumnFormat = extraColumn.Substring(p + 1); extraColumn = extraColumn.Substring(0, p); }
                        // The postfix is split off the format only, so a "/" without a preceding
                        // ":" format part stays inside the column name.
                        p = extraColumnFormat.IndexOf("/");
                        if (p > 0) { extraColumnPostfix = extraColumnFormat.Substring(p + 1); extraColumnFormat = extraColumnFormat.Substring(0, p); }
                        break;
                    case "extracolumn2":
                        extraColumn2 = s2;
                        p = extraColumn2.IndexOf(":");
                        // The second extra column supports "Column:Format" but has no postfix.
                        if (p > 0) { extraColumnFormat2 = extraColumn2.Substring(p + 1); extraColumn2 = extraColumn2.Substring(0, p); }
                        break;
                    case "template": layoutTemplate = s2; break;
                    case "showpath": showFolderPath = (s2 == "1"); break;
                    // The cache duration feeds the HTML cache check below; zero or a negative
                    // value keeps the cache inactive.
                    case "htmlcache": htmlCacheDuration = int.Parse(s2); break;
                    case "owa": officeWebApps = (s2 == "1"); break;
                    case "groupbylibraries": groupByLibraries = (s2 == "1"); break;
                    case "leftmargin": leftMargin = s2; break;
                    // The option is inverted: "fileextension=0" hides file extensions.
                    case "fileextension": suppressFileExtension = (s2 == "0"); break;
                    case "groupby":
                        groupByCustomColumn = s2;
                        groupByCustom = true;
                        break;
                    // Only the value "new" changes the link target. Any other value leaves
                    // target=_top.
                    case "target": if (s2 == "new") linkTarget = " target=_blank"; break;
                    // "anonymous=1" sets the suppression flag and also forces tracing on.
                    case "anonymous": traceSuppressed = (s2 == "1"); if (traceSuppressed) trace = true; break;
                    case "upload": upload = s2; break;
                    case "newflag": newFlagDays = int.Parse(s2); break;
                    case "openinbrowser": openInfopathInBrowser = (s2 == "1"); break;
                    case "itemtemplate": ItemTemplate = s2; break;
                    case "bodystyle": bodyStyle = s2; break;
                    case "footerstyle": footerStyle = s2; break;
                    // Icon size "2" selects big icons; any other value gives the small ones.
                    case "iconsize": bigFileIcon = (s2 == "2"); break;
                    case "detailview": editProperties = int.Parse(s2); break;
                    case "collapsegroups": collapseGroups = (s2 == "1"); break;
                    case "comments": showComments = (s2 == "1"); break;
                    case "rootfilesonly": rootFilesOnly = (s2 == "1"); break;
                    case "cachetype": cacheByUser = (s2 == "1"); break;
                    // In tile mode the no-results text is HTML-encoded; elsewhere it is emitted as
                    // given.
                    case "noresults": noPosts = isTile ? System.Web.HttpUtility.HtmlEncode(s2) : s2; break;
                    case "caml": CustomCaml = s2; break;
                    case "folder": folderContentType = s2; break;
                    case "fabricicons": fabricIcons = (s2 == "1"); break;
                     // The "true" and "false" options set the display texts that replace the
                     // default Yes and No.
                     case "true": boolYes = s2; break;
                    case "false": boolNo = s2; break;
                    case "print": print = s2; break;
                    case "kpi": showKPI = (s2 == "1"); break;
                    case "kpilink": kpiLink = s2; break;
                    case "siteassets": skipSiteAssets = (s2 == "0"); break;
                    case "preview": 
                        // Size is "WidthxHeight", for example "240x320" gives 240 and 320. A value
                        // without "x" throws an index exception here.
                        string[] s3 = s2.Split('x');
                        previewW = int.Parse(s3[0]);
                        previewH = int.Parse(s3[1]);
                        break;
                    // float.Parse uses the server's current culture, so the decimal separator must
                    // match it.
                    case "scale": scale = float.Parse(s2); break;
                    case "email":
                        // Fields are "document;from;to;subject;body;text" by position. Missing
                        // trailing fields keep their defaults, so the subject stays "Your
                        // document".
                        string[] s4 = s2.Split(';');
                        mailDocument = s4[0];
                        if (s4.Length > 1) mailFrom = s4[1];
                        if (s4.Length > 2) mailTo = s4[2];
                        // A "{filter}" recipient is replaced by the connected value, but only when
                        // one is present.
                        if (mailTo == "{filter}" && !string.IsNullOrEmpty(myConnField)) mailTo = myConnField;
                        if (s4.Length > 3) mailSubj = s4[3];
                        if (s4.Length > 4) mailBody = s4[4];
                        if (s4.Length > 5) mailText = s4[5];
                        break;
                    case "css": cssStyle = s2; break;
                    case "pagertext": pagerText = s2; break;
                }
                // Every pair is appended to dmp whether or not tracing is enabled.
                this.dmp += "<li>Option " + s1 + "=" + s2;
            }


            // *** AUTHOR ********************************************************************************
            //
            if (string.IsNullOrEmpty(author)) author = "Author";


            // ***** Cards Template ***************************************************************
            //
            if (ItemTemplate != "Cards") fabricIcons = false;


            // *** HTML CACHE ****************************************************************************
            //
            htmlCacheKey = "AEDRhtml" + this.ID;
            if (cacheByUser) htmlCacheKey = htmlCacheKey + "_" + SPContext.Current.Web.CurrentUser.ID;
            // The cache is active only when an entry exists, a positive duration is set and the
            // request does not carry aecache=0.
            activeHtmlCache = (System.Web.HttpContext.Current.Cache[htmlCacheKey] != null && htmlCacheDuration > 0 && System.Web.HttpContext.Current.Request.QueryString["aecache"] != "0");
            if (trace) dmp += "<li>HTML Cache=" + activeHtmlCache;
            // A cache hit returns before the license check and the query set-up, so none of the
            // fields below are assigned on such requests.
            if (activeHtmlCache) return;


            // *** SHOW SERVICE ERROR IF NO LICENSE ******************************************************
            //
            if (trace) dmp += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;
            if (string.IsNullOrEmpty(lk))
            {
                try
                {
                	// The license file is looked up in a Features folder next to the mapped
                	// layouts folder. The last path segment is cut off and "Features\SeltaNia\" is
                	// appended.
                	string FeaturePath = "~\\_layouts";
                    if (SPVersion >= 15) FeaturePath = "~\\_layouts\\15";
                    string AEexe = System.Web.HttpContext.Current.Server.MapPath(FeaturePath);
                    int p = AEexe.LastIndexOf("\\");
                    AEexe = AEexe.Substring(0, p) + "\\Features\\SeltaNia\\";
                    if (trace) this.dmp += "<li>Feature Folder=" + AEexe;
                    StreamReader file = new System.IO.StreamReader(AEexe + "License.txt");
                    lk = file.ReadToEnd();
                    // The trace shows only whether a key was read, never its text.
                    if (trace) dmp += "<li>LicKey=[" + (string.IsNullOrEmpty(lk) ? "" : "***") + "]";
                    // Any read failure, such as a missing file, is recorded only in the trace, and
                    // lk stays empty.
                    file.Close();
                }
                catch (Exception ex) { if (trace) dmp += "<li>License File Read Error:" + ex.Message; }
            }
            // Tiles can receive the key through the "lk" query-string value.
            if (string.IsNullOrEmpty(lk) && isTile) // read license key from URL, for the case OAuth is used
            {
                lk = System.Web.HttpContext.Current.Request.QueryString["lk"];
            }
            if (string.IsNullOrEmpty(lk))
            {
                // Without a key, only non-tile parts get the evaluation period. Tiles keep
                // Licensed unchanged and continue below.
                if (!isTile)
                {
                    // Days since installation decide the evaluation state. For example, 10 elapsed
                    // days gives "20 days left", and 31 days gives the expired message.
                    TimeSpan ts = (DateTime.Now - this._InstallDate);
                    if (ts.Days > 30)
                    {
                        lic = "30 day Evaluation period has expired!";
                    }
                    else
                    {
                        // Licensed = 4 is the value that lets processing continue past the license
                        // gate below.
                        Licensed = 4;
                        licenseInfo = "30 day Evaluation period: " + (30 - ts.Days) + " days left";
                    }
                }
            }
            else
            {
                try
                {
                    licenseInfo = "";
                    // The failure message is preset here and only cleared once every check passes.
                    lic = "Invalid License Key";
                    // The key is split on "-". The prefix, the version segments, the numeric
                    // checks and the day limit must all pass before lic is cleared.
                    string[] lkey = lk.Split('-');
                    if ((lkey[0] == "AEDR" && (lkey[1] == "2" || lkey[1] == "3")) || lkey[0] == "AEWB")
                    {
                        int i1 = int.Parse(lkey[2]);
                        int i2 = int.Parse(lkey[3]);
                        int i3 = int.Parse(lkey[4]);
                        
                        // The later-build check comes first, so its message wins when both version
                        // checks would fail.
                        if (SPVersion == 16 && SPBuild > 10000 && i2 < 28130 && i3 != 11) // prevent 2013 Preview and 2016 RTM key to be applied to SP 2019
                            lic = "No valid SP 2019 License Key";
                        else
                        if (SPVersion == 16 && i2 < 27254 && i3 != 11) // prevent 2013 Preview key to be applied to SP 2016
                            lic = "No valid SP 2016 License Key";
                        else
                        {
                            int ix = (lkey[0][2]-64)*1000+(lkey[0][3]-64);
                            int ik = (i1 + i2 + i3 + ix) % 999;
                            if (lkey[0] == "AEWB") ik = (i1 + i2)%99;
                            // The last segment must match a value computed from the key's own
                            // segments.
                            if (ik == int.Parse(lkey[5]))
                            {
                                DateTime dr = new DateTime(1951, 10, 17);
                                TimeSpan tr = (DateTime.Now - dr);
                                int days = tr.Days;
                                // The key is accepted only while the elapsed day count has not
                                // passed the key's limit.
                                if (days <= i2)
                                {
                                    lic = "";
                                    Licensed = 4;
                                    // A key whose third number is 11 still licenses the part but
                                    // shows the remaining days.
                                    if (i3 == 11) lic = "Evaluation copy:" + (i2-days) + " days left";
                                }
                                else
                                    lic = "Trial License has expired!";
                            }
                        }
                    }
                }
                catch
                {
                    // Any malformed key, such as too few segments or non-numeric parts, ends up
                    // here with a generic message.
                    lic = "License Key Error";
                }
            }

            // Unlicensed non-tile parts get the evaluation notice added to lic and build no query.
            // Tiles carry on even without a license.
            if (Licensed == 0 && !isTile)
            {
                lic = lic + "<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5791'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2023 <a href='http://www.vendor.example'>Sample Software Co</a>)";
                return;
            }

            // On a first load, a filter that needs a connected "{filter}" value but has none shows
            // the no-results text and skips the query. Postbacks still run the query.
            if (!this.Page.IsPostBack && !string.IsNullOrEmpty(_PropertyFilter) && _PropertyFilter.Contains("{filter}") && string.IsNullOrEmpty(myConnField))
            {
                lit += noPosts;
                return;
            }


            // ***** Main Code ****************************************************************************
            //
            try
            {
                mySite = null;
                // Site selection order: the AEDR_Site setting, then the property, and in tile mode
                // a non-empty "site" query-string value overrides both.
                siteName = System.Configuration.ConfigurationSettings.AppSettings["AEDR_Site"];
                if (string.IsNullOrEmpty(siteName)) siteName = _SiteName;
                if (isTile && !string.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["site"])) 
                    siteName = System.Web.HttpContext.Current.Request.QueryString["site"];
                if (trace) dmp += "<li>Site Name=" + siteName;
                siteCollections = new ArrayList();
                multipleSiteCollections = false;
                groupBySites = _GroupBySites;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["groupbysites"] != null) groupBySites = (System.Web.HttpContext.Current.Request.QueryString["groupbysites"] == "1");
                // Grouping by library or by a custom column takes precedence over grouping by
                // site.
                if (groupByLibraries || groupByCustom) groupBySites = false;

                if (!string.IsNullOrEmpty(siteName))
                {
                    // A trailing "*" marks a pattern. The star is removed and FindSites runs with
                    // elevated privileges to collect site collections.
                    if (siteName.EndsWith("*"))
                    {
                        multipleSiteCollections = true;
                        siteName = siteName.Replace("*","");
                        SPSecurity.RunWithElevatedPrivileges(this.FindSites);
                    }
                    else
                    {
                        // A ";"-separated list is taken as given, and two or more entries count as
                        // multiple site collections.
                        string[] sites = siteName.Split(';');
                        if (trace) dmp += "<br>Nbr. of Sitecollections:" + sites.Length;
                        for (int j = 0; j < sites.Length; j++)
                        {
                            if (trace) dmp += "<br>adding Sitecoll:" + sites[j];
                            siteCollections.Add(sites[j]);
                        }
                        if (sites.Length > 1) multipleSiteCollections = true;
                    }
                }
                else
                {
                    // "current" is the single entry used when no site name is configured.
                    siteCollections.Add("current");
                }
                // Rows from several site collections are merged by date afterwards, so every kind
                // of grouping is turned off.
                if (multipleSiteCollections)
                {
                    groupBySites = false;
                    groupByLibraries = false;
                    groupByCustom = false;
                }

                // read list details
                docTitle = System.Configuration.ConfigurationSettings.AppSettings["AEDR_Title"];
                if (string.IsNullOrEmpty(docTitle)) docTitle = "Title";
                descriptionField = "";
                // listID holds the list template ID used in the Lists filter, and descriptionField
                // holds the field shown as the description for each list type.
                listID = "101";
                listType = _ListType;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["listtype"] != null) listType = (ListTypes)Enum.Parse(typeof(ListTypes), System.Web.HttpContext.Current.Request.QueryString["listtype"]);
                switch (listType)
                {
                    case ListTypes.Document: listID = "101"; break;
                    case ListTypes.Page: listID = "850"; descriptionField = "PublishingPageContent"; break;
                    case ListTypes.Picture: listID = "109"; descriptionField = "Description"; break;
                    case ListTypes.Wiki: listID = "119"; docTitle = "LinkFilename"; descriptionField = "WikiField"; break;
                    case ListTypes.Asset: listID = "851"; descriptionField = "Description"; break;
                    case ListTypes.Form: listID = "115"; break;
                    default: descriptionField = "Description"; listID = "101"; break;
                }
                if (listType == ListTypes.Document)
                {
                    string s = System.Configuration.ConfigurationSettings.AppSettings["AEDR_Description"];
                    // For document libraries the AEDR_Description setting replaces the default
                    // description field. A "body" option, applied next, wins over both.
                    if (!string.IsNullOrEmpty(s)) descriptionField = s;
                }
                if (!string.IsNullOrEmpty(description)) descriptionField = description;

                showDescription = _ShowDescription;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["showdescription"] != null) showDescription = (System.Web.HttpContext.Current.Request.QueryString["showdescription"] == "1");
                // The description is shown only when a description field name exists.
                showDescription = showDescription && !string.IsNullOrEmpty(descriptionField);
                descriptionRichText = System.Configuration.ConfigurationSettings.AppSettings["AEDR_DescriptionRichtext"] == "1";

                maxNbrOfLists = "";
                // The MaxListLimit attribute is added to the Lists element only when a limit is
                // set.
                if (!string.IsNullOrEmpty(listLimit)) maxNbrOfLists = " MaxListLimit=\"" + listLimit + "\"";


                // get include lists
                string listQuery = "";
                string includeSites = _IncludeSites;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["includesites"] != null) includeSites = System.Web.HttpContext.Current.Request.QueryString["includesites"];
                // A "/id=" suffix replaces the list template ID. For example, "Docs/id=100" gives
                // listID "100" and keeps "Docs" as the include value.
                if (includeSites.Contains("/id="))
                {
                    int p = includeSites.IndexOf("/id=");
                    listID = includeSites.Substring(p + 4);
                    includeSites = includeSites.Substring(0, p);
                    if (trace) dmp += "<br>Custom List Template ID=" + listID;
                }
                string listFilter = "ServerTemplate=\"" + listID + "\" ";
                // A base type, when given, replaces the template filter entirely.
                if (!string.IsNullOrEmpty(BaseType)) listFilter = "BaseType=\"" + BaseType + "\" ";
                hasIncludes = !string.IsNullOrEmpty(includeSites);
                if (hasIncludes)
                {
                    // Only the exact value "{site}" is mapped, to the current web's
                    // server-relative URL without its leading "/".
                    if (includeSites == "{site}") // mapping of {site} for site level web parts
                    {
                        includeSites = includeSites.Replace("{site}", SPContext.Current.Web.ServerRelativeUrl.Substring(1));
                    }
                    bool isGUID = false;
                    // A full URL is resolved to its list, and includeSites is replaced with that
                    // list's GUID string. Both the site and the web are disposed by the using
                    // blocks.
                    if (includeSites.StartsWith("http"))
                    {   // URL, not a GUID
                        using (SPSite spCurrentSite = new SPSite(includeSites))
                        using (SPWeb spCurrentWeb = spCurrentSite.OpenWeb())
                        {
                            SPList spList = spCurrentWeb.GetList(includeSites);
                            includeSites = spList.ID.ToString();
                            isGUID = true;
                            if (trace) dmp += "<li>Single List=" + includeSites;
                        }
                    }
                    // GUIDs may arrive URL-encoded. For example, "%7Babc%2Ddef%7D" becomes
                    // "abc-def", and each ";"-separated entry becomes one List element.
                    if (includeSites.StartsWith("%7B") || isGUID)
                    {   // processing GUID
                        String s = "";
                        foreach (string sl in includeSites.Split(';'))
                        {
                            String sc = sl;
                            sc = sc.Replace("%7B", "");
                            sc = sc.Replace("%7D", "");
                            sc = sc.Replace("%2D", "-");
                            if (trace) dmp += "<li>List ID=" + sc;
                            s += "<List ID=\"" + sc + "\" />";
                        }
                        listQuery = "<Lists " + listFilter + maxNbrOfLists + ">" + s + "</Lists>";
                        // Here the lists are fixed inside the query itself, so include matching is
                        // turned off.
                        hasIncludes = false;
                    }
                    else
                    {
                        // Named includes keep hasIncludes true and are matched later against the
                        // lowercase includes array.
                        listQuery = "<Lists " + listFilter + maxNbrOfLists + "/>";
                    }
                }
                else
                {
                    listQuery = "<Lists " + listFilter + maxNbrOfLists + "/>";
                }
                if (trace) dmp += "<li>QueryLists=" + listQuery.Replace("<", "[").Replace(">", "]");
                // Include names are compared in lowercase.
                includes = includeSites.ToLower().Split(';');

                // read CAML filter
                propertyFilter = _PropertyFilter;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["filter"] != null) propertyFilter = System.Web.HttpContext.Current.Request.QueryString["filter"];
                // The checkout user column is needed when the filter mentions it or when the
                // author option is "checkoutuser".
                checkOutUser = (!string.IsNullOrEmpty(propertyFilter) && propertyFilter.Contains("CheckoutUser")) || author.ToLower() == "checkoutuser";
                // TaxKeyword is detected only when the filter does not already name the hidden
                // TaxKeywordTaxHTField column.
                taxonKeyword = !string.IsNullOrEmpty(propertyFilter) && propertyFilter.Contains("TaxKeyword") && !propertyFilter.Contains("TaxKeywordTaxHTField");

                // read view columns
                query = new SPSiteDataQuery();
                // The view fields list every column the query returns. ID, the title field,
                // Created, Modified, FileRef and ContentType are always included.
                query.ViewFields = "<FieldRef Name=\"ID\"/>";
                query.ViewFields += "<FieldRef Name='" + docTitle + "' />";
                // The author column is left out when the author option is "checkoutuser", and
                // Editor is not added twice when it is already the author.
                if (author.ToLower() != "checkoutuser") query.ViewFields += "<FieldRef Name='" + author + "' Type='User' Nullable='TRUE' />";
                if (author.ToLower() != "editor") query.ViewFields += "<FieldRef Name='Editor' Type='User' Nullable='TRUE' />";
                query.ViewFields += "<FieldRef Name='Created' Type='Date' />";
                query.ViewFields += "<FieldRef Name='Modified' Type='Date' />";
                query.ViewFields += "<FieldRef Name=\"FileRef\"/>";
                query.ViewFields += "<FieldRef Name=\"ContentType\"/>";
                showFileSize = _ShowFileSize;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["showfilesize"] != null) showFileSize = (System.Web.HttpContext.Current.Request.QueryString["showfilesize"] == "1");
                if (showFileSize) query.ViewFields += "<FieldRef Name='FileSizeDisplay' />";
                // The checkout, taxonomy, moderation and file type columns are requested only for
                // document libraries.
                if (listType == ListTypes.Document && checkOutUser) query.ViewFields += "<FieldRef Name='CheckoutUser' Type='User' Nullable='TRUE' />";
                if (listType == ListTypes.Document && taxonKeyword) query.ViewFields += "<FieldRef Name='TaxKeywordTaxHTField' />";
                if (listType == ListTypes.Document) query.ViewFields += "<FieldRef Name='_ModerationStatus' />";
                if (listType == ListTypes.Document) query.ViewFields += "<FieldRef Name='File_x0020_Type' />";
                if (showDescription) query.ViewFields += "<FieldRef Name='" + descriptionField + "' />";
                if (!string.IsNullOrEmpty(extraColumn)) query.ViewFields += "<FieldRef Name='" + extraColumn + "' />";
                if (!string.IsNullOrEmpty(this.extraColumn2)) query.ViewFields += "<FieldRef Name='" + this.extraColumn2 + "' />";
                if (groupByCustom) query.ViewFields += "<FieldRef Name='" + groupByCustomColumn + "' />";

                // date filters
                dateColumns = new ArrayList();
                // Each "[Name]" in the filter becomes a view field and loses its brackets.
                // "[@Name]" also becomes a Date-typed field and is recorded in dateColumns. For
                // example, "[Status] and [@Due]" becomes "Status and Due". Filters starting with
                // "@" or "&" are skipped.
                if (!string.IsNullOrEmpty(propertyFilter) && propertyFilter.Contains("[") && !propertyFilter.StartsWith("@") && !propertyFilter.StartsWith("&"))
                {
                    int p;
                    do {
                        p = propertyFilter.IndexOf("[");
                        if (p >= 0)
                        {
                            int p2 = propertyFilter.IndexOf("]");
                            if (p2 > 0)
                            {
                                string dateColumn = propertyFilter.Substring(p + 1, p2 - p - 1);
                                if (trace) dmp += "<li>Extra column=" + dateColumn;
                                string dateFormat = "";
                                if (dateColumn == "Expires") dateFormat = " Type='Date'";
                                string dc = dateColumn;
                                if (dc.StartsWith("@")) 
                                {
                                    dc = dc.Substring(1);
                                    dateFormat = " Type='Date'";
                                    dateColumns.Add(dc);
                                }
                                // Replace changes every occurrence of the same bracketed name at
                                // once, so the loop moves on to the next distinct "[".
                                propertyFilter = propertyFilter.Replace("[" + dateColumn + "]", dc);
                                query.ViewFields += "<FieldRef Name='" + dc + "'" + dateFormat + " />";
                            }
                            else p = -1; // no closing bracket: nothing more to replace
                        }
                    } while (p >= 0);
                }

                string categoryColumn = "Category";
                string category = _Category;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["category"] != null) category = System.Web.HttpContext.Current.Request.QueryString["category"];
                string categoryValues = category;
                // Category is "values" for the default Category column, or "Column=v1;v2"; the
                // column name is XML-escaped.
                if (!string.IsNullOrEmpty(category))
                {
                    if (category.Contains("="))
                    {
                        int p = category.IndexOf("=");
                        categoryValues = category.Substring(p + 1);
                        categoryColumn = System.Security.SecurityElement.Escape(category.Substring(0, p));
                    }
                    query.ViewFields += "<FieldRef Name=\"" + categoryColumn + "\"/>";
                }

                if (!string.IsNullOrEmpty(tabColumn)) query.ViewFields += "<FieldRef Name=\"" + tabColumn + "\"/>";
                if (!string.IsNullOrEmpty(tabColumn2)) query.ViewFields += "<FieldRef Name=\"" + tabColumn2 + "\"/>";

                // read picture column
                defaultThumb = _DefaultThumbnail;
                picColumn = "";
                // The default thumbnail may end with ";column=Name", which names a picture column
                // and is removed from the thumbnail URL.
                if (defaultThumb.Contains(";column="))
                {
                    int p = defaultThumb.IndexOf(";column=");
                    picColumn = defaultThumb.Substring(p + 8);
                    defaultThumb = defaultThumb.Substring(0, p);
                    if (trace) dmp += "<br>Picture column="+picColumn+"|"+defaultThumb;
                    if (!string.IsNullOrEmpty(picColumn)) query.ViewFields += "<FieldRef Name='" + picColumn + "' />";
                }

                query.Lists = listQuery;

                bool subsitesOnly = _SubsitesOnly;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["subsitesonly"] != null) subsitesOnly = (System.Web.HttpContext.Current.Request.QueryString["subsitesonly"] == "1");
                if (trace) dmp += "<li>Subsites only=" + subsitesOnly;
                // Subsites-only uses Recursive scope below the starting web; otherwise the whole
                // site collection is queried.
                if (subsitesOnly)
                    query.Webs = "<Webs Scope=\"Recursive\"/>";
                else
                    query.Webs = "<Webs Scope=\"SiteCollection\"/>";

                // uint.Parse throws on a negative or non-numeric row limit, and the error is shown
                // through the outer catch.
                if (!string.IsNullOrEmpty(rowLimit)) query.RowLimit = uint.Parse(rowLimit);
                if (throttling)
                {
                    if (trace) dmp += "<li>Throttling off";
                    query.QueryThrottleMode = SPQueryThrottleOption.Override;
                }

                // sorting
                dateField = "Created";
                if (_DateColumn == Dates.Modified) dateField = "Modified";
                string orderbyField = dateField;
                string isAsc = "False";
                if (!string.IsNullOrEmpty(sortby) && sortby != "none")
                {
                    isAsc = "True";
                    // Sorting by "Name" uses the FileLeafRef file name field.
                    if (sortby == "Name")
                    {
                        query.ViewFields += "<FieldRef Name='FileLeafRef' />";
                        orderbyField = "FileLeafRef";
                    }
                    else
                    {
                        if (sortby.EndsWith("/desc"))
                        {
                            isAsc = "False";
                            sortby = sortby.Replace("/desc", "");
                        }
                        query.ViewFields += "<FieldRef Name='" + sortby + "' />";
                        orderbyField = sortby;
                    }
                }

                string viewCaml = "";
                // "sortby=none" omits OrderBy entirely.
                if (sortby != "none") viewCaml = "<OrderBy><FieldRef Name='" + orderbyField + "' Ascending='" + isAsc + "' /></OrderBy>";
                if (trace) dmp += "<li>ViewFields=" + query.ViewFields.Replace("<", "¬[").Replace(">", "]").Replace("¬", "<br>");

                // One <And> is opened for each optional condition before the content type
                // condition, and each later block closes its own. For example, category "Type=A;B"
                // gives <And><Neq ContentType/><Or><Eq A/><Eq B/></Or></And>.
                viewCaml += "<Where>";
                if (!string.IsNullOrEmpty(category))
                    viewCaml += "<And>";
                if (!string.IsNullOrEmpty(tabColumn))
                    viewCaml += "<And>";

                string excludedTypes = System.Configuration.ConfigurationSettings.AppSettings["AEDR_ExcludeContentTypes"];
                bool showFolders = _ShowFolders;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["showfolders"] != null) showFolders = (System.Web.HttpContext.Current.Request.QueryString["showfolders"] == "1");
                // The AEDR_ExcludeContentTypes setting wins. Otherwise "None" is excluded when
                // folders are shown, which leaves folders in, and the folder content type when
                // they are not.
                if (string.IsNullOrEmpty(excludedTypes))
                {
                    if (showFolders) excludedTypes = "None";
                    else
                        excludedTypes = folderContentType;
                }
                viewCaml += "<Neq><FieldRef Name='ContentType' /><Value Type='Text'>" + excludedTypes + "</Value></Neq>";

                if (!string.IsNullOrEmpty(category))
                {
                    string[] catFilter = categoryValues.Split(';');
                    string op = "Or";
                    // A leading "!" on the first value joins all values with And; Or is used
                    // otherwise.
                    if (catFilter[0].StartsWith("!")) op = "And";
                    if (catFilter.Length > 1) viewCaml += "<" + op + ">";
                    for (int i = 0; i < catFilter.Length; i++)
                    {
                        // Each value is XML-escaped before use. "!" gives Neq, "%" gives Contains,
                        // and any other value gives Eq.
                        catFilter[i] = System.Security.SecurityElement.Escape(catFilter[i]);
                        if (catFilter[i].StartsWith("!"))
                            viewCaml += "<Neq><FieldRef Name='" + categoryColumn + "' /><Value Type='Text'>" + catFilter[i].Substring(1) + "</Value></Neq>";
                        else
                        if (catFilter[i].StartsWith("%"))
                            viewCaml += "<Contains><FieldRef Name='" + categoryColumn + "' /><Value Type='Text'>" + catFilter[i].Substring(1) + "</Value></Contains>";
                        else
                            viewCaml += "<Eq><FieldRef Name='" + categoryColumn + "' /><Value Type='Text'>" + catFilter[i] + "</Value></Eq>";
                    }
                    if (catFilter.Length > 1) viewCaml += "</" + op + ">";
                    viewCaml += "</And>";
                }
                if (!string.IsNullOrEmpty(tabColumn))
                {
                    // When the selected tab is the second tab column, the filter tests that column
                    // as a true Boolean; otherwise it matches the first column's text against the
                    // selection.
                    if (!string.IsNullOrEmpty(tabColumn2) && radio.SelectedValue == this.tabColumn2) 
                        viewCaml += "<Eq><FieldRef Name='" + tabColumn2 + "' /><Value Type='Boolean'>1</Value></Eq></And>";
                    else
                        viewCaml += "<Eq><FieldRef Name='" + tabColumn + "' /><Value Type='Text'>" + radio.SelectedValue + "</Value></Eq></And>";
                }
                viewCaml += "</Where>";
                
                // apply new filter, if for example a new filter should replace the specified one
                if (propertyFilter.StartsWith("@"))
                {
                    CustomCaml = propertyFilter.Substring(1);
                    propertyFilter = "";
                    int p = CustomCaml.IndexOf("@");
                    if (p > 0)
                    {
                        propertyFilter = CustomCaml.Substring(p + 1);
                        if (trace) dmp += "<li>Filter=" + propertyFilter;
                        CustomCaml = CustomCaml.Substring(0, p);
                    }
                }

                // read custom caml filter 

                if (!string.IsNullOrEmpty(CustomCaml))
                {
                    // "{username}" is replaced only when a current user exists.
                    if (CustomCaml.Contains("{username}")) 
                    {
                        SPUser currentUser = SPContext.Current.Web.CurrentUser;
                        if (currentUser != null) CustomCaml = CustomCaml.Replace("{username}", currentUser.Name);
                    }
                    if (CustomCaml.Contains("{"))
                    {
                        // Each query-string key k replaces "{k}" with its XML-escaped value, so
                        // custom CAML can take URL parameters.
                        foreach (string k in System.Web.HttpContext.Current.Request.QueryString)
                        {
                            CustomCaml = CustomCaml.Replace("{" + k + "}", System.Security.SecurityElement.Escape(System.Web.HttpContext.Current.Request.QueryString[k].ToString()));
                        }
                    }
                    // Custom CAML replaces the whole built query, including its OrderBy.
                    viewCaml = CustomCaml;
                }

                query.Query = viewCaml;
                if (trace) dmp += "<li>CAML=" + viewCaml.Replace("<", "[").Replace(">", "]");


                // *** PROCESS WEBS MATCHING SUBSITE FILTER ***
                Sites = new ArrayList();
                Libraries = new ArrayList();
                topline = "";
                string excludeLibraries = _ExcludeLibraries;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["exclude"] != null) excludeLibraries = System.Web.HttpContext.Current.Request.QueryString["exclude"];
                hasExcludes = !string.IsNullOrEmpty(excludeLibraries);
                excludes = excludeLibraries.ToLower().Split(';');
                thumbSize = _ThumbnailHeight.ToString();
                dataView = null;
                rows = new ArrayList();
                // Sort keys from several site collections are stored in 999 fixed slots, and
                // unused slots stay null.
                rowDates = new string[999];
                pCount = 0;
                customLayout = !string.IsNullOrEmpty(this.ItemTemplate);

                this.imagePath = "/_layouts/images/";
                if (SPVersion >= 15) this.imagePath = "/_layouts/15/images/";

                // aecache=0 forces the cache to be rebuilt.
                resetCache = (System.Web.HttpContext.Current.Request.QueryString["aecache"] == "0");

                showAuthor = _ShowAuthor;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["showauthor"] != null) showAuthor = (System.Web.HttpContext.Current.Request.QueryString["showauthor"] == "1");
                nbrItemsPerSite = _NbrItemsPerSite;
                // In tile mode the per-site and per-library limits drop to 0 unless the query
                // string gives them.
                if (isTile) { nbrItemsPerSite = 0; if (System.Web.HttpContext.Current.Request.QueryString["itemspersite"] != null) nbrItemsPerSite = int.Parse(System.Web.HttpContext.Current.Request.QueryString["itemspersite"]); }

                nbrItemsPerLibrary = _NbrItemsPerLibrary;
                if (isTile) { nbrItemsPerLibrary = 0; if (System.Web.HttpContext.Current.Request.QueryString["itemsperlibrary"] != null) nbrItemsPerLibrary = int.Parse(System.Web.HttpContext.Current.Request.QueryString["itemsperlibrary"]); }

                showSiteName = _ShowSiteName;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["showsitename"] != null) showSiteName = (System.Web.HttpContext.Current.Request.QueryString["showsitename"] == "1");
                showListName = _ShowListName;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["showlistname"] != null) showListName = (System.Web.HttpContext.Current.Request.QueryString["showlistname"] == "1");
                showDate = _ShowDate;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["showdate"] != null) showDate = (System.Web.HttpContext.Current.Request.QueryString["showdate"] == "1");
                showFileIcon = _ShowFileIcon;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["showfileicon"] != null) showFileIcon = (System.Web.HttpContext.Current.Request.QueryString["showfileicon"] == "1");
                tableLayout = _TableLayout;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["tablelayout"] != null) tableLayout = (System.Web.HttpContext.Current.Request.QueryString["tablelayout"] == "1");
                showPictures = _ShowPictures;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["pictures"] != null) showPictures = (Pictures)Enum.Parse(typeof(Pictures), System.Web.HttpContext.Current.Request.QueryString["pictures"]);
                // groupBy is true when any one of the three grouping kinds remains enabled.
                groupBy = groupBySites || groupByLibraries || groupByCustom;

                ulOpen = "<ul style='margin-top:0px;margin-left:" + leftMargin + "px;margin-bottom:10px'>";
                ulClose = "</ul>";
                td = "";
                // Table layout swaps the list markup for table-row markup. With grouping, ulClose
                // is empty so rows are not closed here.
                if (tableLayout)
                {
                    titleCSS = "";
                    td = "<td valign=top class=AEDRbody valign=top style='padding:3px;" + bodyStyle + "'>";
                    ulOpen = "<tr class=A1>";
                    if (groupBy) ulClose = ""; else ulClose = "</tr>";
                }

                user = null;
                // When the current user cannot be read, file access checks are turned off.
                try { user = SPContext.Current.Web.CurrentUser; if (trace) dmp += "<li>CurrentUser=" + user.Name + "|" + user.LoginName; }
                catch (Exception ex) { if (trace) dmp += "<li>User Info Error: " + ex.Message; checkFileAccess = false; }
                titleColumn = _TitleColumn;
                if (isTile && System.Web.HttpContext.Current.Request.QueryString["titlecolumn"] != null) titleColumn = (TitleColumns)Enum.Parse(typeof(TitleColumns), System.Web.HttpContext.Current.Request.QueryString["titlecolumn"]);
                foreach (string siteColl in siteCollections)
                {
                    if (trace) dmp += "<hr>processing Sitecoll:" + siteColl;
                    // When aeTrace is below 101, the method returns before any site collection is
                    // processed.
                    if (aeTrace < 101) return;

                    // Rows, sort keys and count are filled by getSubSites, which runs with
                    // elevated privileges for each site collection.
                    SPSecurity.RunWithElevatedPrivileges(delegate { getSubSites(siteColl); });

                    // cleanup
                    if (!string.IsNullOrEmpty(this.siteName))
                    {
                        // mySite is disposed after each configured site collection; it was reset
                        // to null before the loop.
                        mySite.Dispose();
                    }
                }

                if (multipleSiteCollections)
                {
                    // Entries are "key|rowIndex". An ascending sort followed by Reverse gives
                    // descending key order and moves the null slots to the end.
                    if (trace) dmp += "<hr>Sort by date:";
                    Array.Sort(rowDates);
                    Array.Reverse(rowDates);
                    if (trace) dmp += count + " rows";
                    // Output is limited to the configured item count.
                    if (count > nbrDocItems) count = nbrDocItems;
                    try 
                    {
                        for (int i = 0; i < count; i++)
                        {
                            if (fullTrace) dmp += "<br>" + i + ":" + rowDates[i];
                            if (rowDates[i] != null)
                            {
                                // The text after the first "|" is the index into rows. For
                                // example, "K|7" appends rows[7].
                                int p = rowDates[i].IndexOf("|");
                                int p2 = int.Parse(rowDates[i].Substring(p + 1));
                                lit += rows[p2];
                            }
                        }
                    }
                    catch(Exception exx) 
                    {
                        // A sort failure replaces all output with the message.
                        lit = "Sort Error: " + exx.Message; if (trace) dmp += "<li>" + exx.StackTrace;
                    }
                }
            // insert closing tag after processing last site collection
            if (count > 0 && groupBy)
                    lit += this.ulClose;
            }
            catch (Exception ex)
            {
                // Any other failure replaces all output with the message; the stack trace is added
                // only when tracing.
                lit = "Error: " + ex.Message; if (trace) dmp += "<li>" + ex.StackTrace;
            }
        }
	}


}

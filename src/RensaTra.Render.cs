/*
 * Builds this web part's HTML during rendering and keeps a server-cached copy for later requests.
 * The list markup is already in `lit` when rendering starts. With a cache hit, the cached HTML is
 * written along with the toggle script, the trace and the styles. Otherwise one of two things is
 * produced. A KPI box shows only `count`. Or the body is wrapped with a header, the pager, a
 * footer, upload and print links and an optional layout template. CSS rules gathered in `cssStyle`
 * are written as one style block. The finished `lit` is stored under `htmlCacheKey` when
 * `htmlCacheDuration` is positive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Caching;
using System.Net.Mail;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace SeltaNia {
  public partial class RensaTra : System.Web.UI.WebControls.WebParts.WebPart {
    protected int _NbrItems = 5;
    protected int _NbrItemsPerSite = 3;
    protected int _NbrItemsPerLibrary = 5;
    protected string _SearchFilter = "";
    protected string _PropertyFilter = "";
    /// <summary>
    /// Default inline CSS for the item container. It styles the outer table in table layout and is
    /// the base style of the KPI box.
    /// </summary>
    protected string _ItemStyle = "border-bottom:1px solid #ddd;margin-bottom:2px";
    protected string _Header = "";
    protected string _Footer = "";
    protected int _ThumbnailHeight = 50;
    protected string _DefaultThumbnail = "";
    protected bool _ShowAuthor = true;
    protected bool _SiteLibraryLinks = true;
    protected bool _ShowDate = true;
    protected bool _ShowTimeDelta = true;
    protected bool _NewFlag = true;
    protected string _IncludeSites = "";
    protected string _ExcludeLibraries = "";
    protected string _Category = "";
    protected string _SiteName = "";
    protected string _Options = "";
    protected string _LicenseKey = "";
    /// <summary>
    /// Holds the HTML body. Rendering adds to it and wraps it, writes it, and is the only output
    /// that gets cached.
    /// </summary>
    private string lit = "";
    private string lic = "";
    /// <summary>
    /// Collects trace entries as list items. They are written in a yellow list when `trace` is on
    /// and `traceSuppressed` is off.
    /// </summary>
    private string dmp = "";
    /// <summary>
    /// The prev/next buttons and the `pager` literal are child controls. Rendering sets their
    /// Enabled, Visible and Text before `RenderChildren` draws them.
    /// </summary>
    private LinkButton prev = new LinkButton();
    private LinkButton next = new LinkButton();
    private LiteralControl pager = new LiteralControl();
    private string searchFilter = "";
    private TextBox[] tbox = new TextBox[25];
    private DropDownList[] combo = new DropDownList[25];
    private ArrayList comboValues = new ArrayList();
    private bool[] comboIsBoolean = new bool[30];
    private RadioButtonList radio = new RadioButtonList();
    private string reloadButton = "";
    private string htmlCacheKey = "";
    /// <summary>
    /// Collects CSS rules during rendering. All of them are written as a single style element near
    /// the end of `RenderContents`.
    /// </summary>
    private string cssStyle = "";
    private string extraColumn = "";
    private string extraColumn2 = "";
    private string headerCSS = "";
    /// <summary>
    /// Markup appended to the body when `count` is zero.
    /// </summary>
    private string noPosts = ""; 
    private string upload = "";
    private string uploadInternalListName = "";
    private string uploadParentWebUrl = "";
    /// <summary>
    /// When this is non-empty, an upload link for the list with this ID is added under the body.
    /// </summary>
    private string uploadListID = "";
    private string layoutTemplate = "";
    private int aeTrace = 9999;
    private string picExt = ".gif.jpg.jpeg.png.bmp.tif";
    private string offExt = ".dot.dotx.dotm.docm.docx.xlsx.pptx.pdf.zip.txt";
    private string print = "";
    private string printData = "";
    private string selectedLibrary = "";
    /// <summary>
    /// A target URL. It may be followed by ";tooltip" and may end with "/dialog" to open in a modal
    /// dialog.
    /// </summary>
    private string kpiLink = "";
    private bool showDate = true;
    /// <summary>
    /// When non-empty, the search-view pager path is used instead of the normal pager.
    /// </summary>
    private string searchFilterSetting = "";
    /// <summary>
    /// Pager label. It may contain {pagenbr} and {nbrpages} placeholders; without any "{", "Page n
    /// of m" is produced instead.
    /// </summary>
    private string pagerText = "Page";

    private string tabColumn = "";
    private string tabColumn2 = "";

    private List<IFilterValues> filterProviders = new List<IFilterValues>();
    private string myConnField = "";
    public RensaTra(): base() { }

  /// <summary>
  /// Static, so one value is shared by every instance in the application domain.
  /// </summary>
  public static string licenseInfo = "";

  protected override void RenderContents(HtmlTextWriter writer) {
    // Disabled parts render nothing, not even styles or trace output.
    if (isDisabled) return;
    if (trace) dmp += "<br><b>RENDER</b>";

    //calculate header/footer here in case it is a tiles application..            
    string headerText = _Header;
    string footerText = _Footer;
    // In tile mode, header and footer come from the query string and are HTML-encoded. They
    // replace the configured `_Header` and `_Footer`.
    if (isTile) {
      headerText = HttpUtility.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString["header"]);
      footerText = HttpUtility.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString["footer"]);
    }
    // add the collapse/expand javascript functionality, also to HTML served from the cache
    if (collapseGroups) {
      // `AEDRtoggle` flips the clicked group's collapsed class and swaps its icon class. It then
      // shows or hides every element carrying the group's row class.
      writer.Write("<script type='text/javascript'>");
      writer.Write("function AEDRtoggle(elem,rowid,iconid) {");
      writer.Write("  elem.classList.toggle('AEcollapsed');");
      writer.Write("  document.getElementById(iconid).classList.toggle('AEexpand');");
      writer.Write("  var acc=document.getElementsByClassName(rowid);");
      writer.Write("  for (i=0; i<acc.length; i++) {");
      writer.Write("    acc[i].classList.toggle('AEhidden');");
      writer.Write("  }");
      writer.Write("}");
      writer.Write("</script>");

      // These rules back the toggle. AEhidden hides rows, and AEexpand swaps the minus icon for
      // the plus icon.
      cssStyle += " .AEDRrow {display:table-row !important} .AEhidden {display:none !important} .AEDRgroup {cursor:pointer} " +
        ".AEcollapseIcon {background-image:url('/_layouts/images/TPMin2.gif');width:11px;height:11px;margin-right:5px;float:left} " +
        ".AEexpand {background-image:url('/_layouts/images/TPMax2.gif')}";
    }

    //******** Read and check HTML Cache **********
    if (activeHtmlCache) {
      // The cached `lit` already holds the header, pager and footer. Only script, trace and styles
      // are added around it.
      lit = (string)System.Web.HttpContext.Current.Cache[htmlCacheKey];
      if (trace) {
        dmp += "<li>HTML fetched from cache:" + htmlCacheKey;
      }
      writer.Write(lit);
      if (trace && !traceSuppressed) 
          writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
      if (!string.IsNullOrEmpty(cssStyle))
          writer.Write("<style>" + cssStyle + "</style>");
      // Returning here skips the KPI and layout paths, the SPFx resize script, the licensing
      // notice and the cache write. The cached entry keeps its original expiry.
      return;
    }

    //******** KPI view *******
    if (showKPI) {
      string kpiStyle = _ItemStyle;
      int footerBottom = 6;
      int footerRight = 8;
      if (isTile) {
        // A tile takes its width, height, background and text colour from the w, h, bgc and color
        // query parameters, each attribute-encoded.
        kpiStyle = "padding:0;width:" + HttpUtility.HtmlAttributeEncode(System.Web.HttpContext.Current.Request.QueryString["w"]) + "px;height:" + 
            HttpUtility.HtmlAttributeEncode(System.Web.HttpContext.Current.Request.QueryString["h"]) + "px;background:" +
            HttpUtility.HtmlAttributeEncode(System.Web.HttpContext.Current.Request.QueryString["bgc"]) + ";color:" +
            HttpUtility.HtmlAttributeEncode(System.Web.HttpContext.Current.Request.QueryString["color"]);
        // The tile has no padding, so the footer sits flush in the bottom-right corner.
        footerBottom = 0;
        footerRight = 0;
      }
      string linkProps = "";
      if (!string.IsNullOrEmpty(kpiLink)) {
        // Example: "page.aspx;Details/dialog" is a dialog link. Removing "/dialog" leaves
        // "page.aspx;Details", which then splits into the tooltip "Details" and the link
        // "page.aspx".
        bool isDialog = kpiLink.EndsWith("/dialog");
        if (isDialog) {
          kpiLink = kpiLink.Replace("/dialog", "");
        }
        string tooltip = "";
        int idx = kpiLink.IndexOf(";");
        // The split happens only when ";" is past the first character. A leading ";" leaves the
        // whole string as the link.
        if (idx > 0) {
          tooltip = " title='" + kpiLink.Substring(idx + 1) + "'";
          kpiLink = kpiLink.Substring(0, idx);
        }
  
        if (isDialog) {
          // Dialog links open the URL in a SharePoint modal dialog. Other links navigate the whole
          // window.
          linkProps = tooltip + " onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + kpiLink + "', title:''})}tdql1();\"";
        } else {
          linkProps = tooltip + " onclick=\"window.location.href='" + kpiLink + "';\"";
        }
        kpiStyle = "cursor:pointer;" + kpiStyle;
      }
      // The KPI shows `count` in large type, with the header above and the footer pinned
      // bottom-right.
      lit = "<div class=AEDRkpi" + linkProps + " style='" + kpiStyle + "'>" + headerText + 
          "<p style='text-align:right;font-size:32px;margin:13px 0 5px 0'>" + count.ToString() + "</p>" +
          "<p style='position:absolute;bottom:" + footerBottom + "px;right:" + footerRight + "px;margin:0;font-size:12px;text-align:right;line-height:15px'>" + 
          footerText + "</p></div>";
      cssStyle += " .AEDRkpi {position:relative;width:125px;height:125px;padding:5px 9px 5px 5px;background:silver}";
    } else {
      //******** Layout *******
      if (tableLayout) {
        // Starts at two columns and adds one per visible column. For example, a file icon, the
        // author and the date give 5. The total is used as the header colspan and replaces every
        // "[colspan]" placeholder in `lit`.
        int cols = 2;
        if (showFileIcon) cols += 1;
        if (_ShowAuthor) cols += 1;
        if (showListName) cols += 1;
        if (showSiteName) cols += 1;
        if (_ShowDescription && !groupBy) cols += 1;
        if (showDate) cols += 1;
        if (!string.IsNullOrEmpty(extraColumn)) cols += 1;
        if (!string.IsNullOrEmpty(extraColumn2)) cols += 1;
        if (showFileSize) cols += 1;
        string grp = "";
        if (!string.IsNullOrEmpty(headerText)) {
          string dot = "";
          // When pictures are shown, an empty leading cell keeps the bracketed header cells
          // aligned with the data columns.
          if (tableLayout && showPictures != Pictures.none) dot = "<td>&nbsp;</td>";
          // A header like "[Title][Author]" becomes one styled cell per bracket pair. A header
          // without "[" becomes one row spanning all columns.
          if (headerText.Contains("["))
            grp = "<tr>" + dot +
             headerText.Replace("[", "<td style='padding-left:3px;font-size:12px;" + headerCSS + "'>").Replace("]", "</td>") + "</tr>";
          else
            grp = "<tr><td colspan=" + cols.ToString() + ">" + headerText + "</td></tr>";
        }
        lit = "<table class=AEDRitem width=100% cellpadding=0 cellspacing=0 style='" + _ItemStyle + "'>" + grp + lit.Replace("[colspan]", cols.ToString()) + "</table>";
      } else {
        if (!string.IsNullOrEmpty(headerText)) {
          lit = headerText + lit;
        }
      }
      if (count == 0) {
        lit += noPosts;   
      } else {
        // On version 15 and later, the dialog script is loaded on demand so the body's
        // `showModalDialog` calls can run.
        if (SPVersion >= 15) {
            lit += "<script type=\"text/javascript\">\n";
            lit += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
        lit += "</script>\n";
        }

        //******** Pager *******
        if (string.IsNullOrEmpty(searchFilterSetting) && paging && count > pageSize && pageSize > 0) {
          if (pageNbr == 0) prev.Enabled = false;
          if (pageNbr >= (count - 1) / pageSize) next.Enabled = false;            
          // "Page {pagenbr}/{nbrpages}" on the second of three pages becomes "Page 2/3". The
          // `{pagenbr}` result is written back into `pagerText` itself.
          if (pagerText.Contains("{")) {
            pagerText = pagerText.Replace("{pagenbr}", (pageNbr + 1).ToString());
            pager.Text = "&nbsp;" + pagerText.Replace("{nbrpages}", ((count - 1) / pageSize + 1).ToString()) + "&nbsp;";
          } else {
            pager.Text = "&nbsp;" + pagerText + "&nbsp;" + (pageNbr + 1).ToString() + " of " + ((count - 1) / pageSize + 1).ToString() + "&nbsp;";
          }
            // The pager is rendered into a string rather than to the writer. That way it becomes
            // part of `lit` and is included in the layout template and in the cache.
            EnsureChildControls();
            System.IO.StringWriter stringWriter = new System.IO.StringWriter();
            HtmlTextWriter writer_pager = new HtmlTextWriter(stringWriter);
            RenderChildren(writer_pager);
            lit += writer_pager.InnerWriter.ToString();            
        }
      }
      //******** Search View Pager *******
      if (!string.IsNullOrEmpty(searchFilterSetting)) {
          if (paging) {
            if (count > pageSize && pageSize > 0) {
              if (pageNbr == 0) prev.Enabled = false;
              if (pageNbr >= (count - 1) / pageSize) next.Enabled = false;            
              if (pagerText.Contains("{")) {
                pagerText = pagerText.Replace("{pagenbr}", (pageNbr + 1).ToString());
                pager.Text = "&nbsp;" + pagerText.Replace("{nbrpages}", ((count - 1) / pageSize + 1).ToString()) + "&nbsp;";
              } else {
                pager.Text = "&nbsp;" + pagerText + "&nbsp;" + (pageNbr + 1).ToString() + " of " + ((count - 1) / pageSize + 1).ToString() + "&nbsp;";
              }
            } else {
              // With a single page or no page size, the pager controls are hidden, but the
              // remaining children still render.
              prev.Visible = false;
              pager.Visible = false;
              next.Visible = false;
            }
            EnsureChildControls();
            RenderChildren(writer);
          } else {
            EnsureChildControls();
            RenderChildren(writer);
          }
      }
      //******** Footer *******
      if (!string.IsNullOrEmpty(footerText)) {
        // Example: "{count} items in {libraries} libraries" with 12 and 3 becomes "12 items in 3
        // libraries". "{url}" becomes the request path without the query.
        string line = footerText;
        line = line.Replace("{count}", count.ToString());
        line = line.Replace("{libraries}", nbrLibraries.ToString());
        if (line.Contains("{url}")) {
          line = line.Replace("{url}", System.Web.HttpContext.Current.Request.Url.AbsolutePath);
        }
        lit += line;
      }
      if (!string.IsNullOrEmpty(uploadListID)) {
        // A root web reports "/". Blanking it keeps the built paths from starting with "//".
        if (uploadParentWebUrl == "/") uploadParentWebUrl = "";
        string lib = uploadParentWebUrl + "/" + uploadInternalListName;
        // Version 14 and later open Upload.aspx in a dialog and refresh the page when it closes.
        // Older versions navigate there with a Source return URL.
        if (SPVersion >= 14) {
          string myMethodString = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + uploadParentWebUrl + "/_layouts/Upload.aspx?List={" +
              uploadListID + "}&RootFolder=" + lib + "', title:'Upload document', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
          lit += "<a class=AEDRUpload href='#' onclick=\"" + myMethodString + ">" + upload + "</a>";

        } else {
          lit += "<a class=AEDRUpload href='" + uploadParentWebUrl + "/_layouts/Upload.aspx?List={" +
              uploadListID + "}&RootFolder=" + lib  + "&Source=" + HttpUtility.UrlEncode(System.Web.HttpContext.Current.Request.Url.PathAndQuery) + "'>" + upload + "</a>";
        }
      }


      //******** PRINT **********
      if (!string.IsNullOrEmpty(print) && SPVersion > 14) {
          // The key is unique per web part ID and user. The print definition is stored with a
          // 24-hour absolute expiry, and the key is passed to the print page in its URL.
          string cache = "AEDRprint" + this.ID + "_" + SPContext.Current.Web.CurrentUser.ID.ToString();
          System.Web.HttpContext.Current.Cache.Insert(cache, printData, null,DateTime.Now.AddHours(24), TimeSpan.Zero);      //store print definition for 24 hours in server cache
          string popupProps = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'/_layouts/15/SeltaNia/print.aspx?library=" + 
            selectedLibrary + "&cache=" + cache + "', title:'Ausdruck'})}tdql1();";
          lit += "<a class=AEDRUpload href='#' onclick=\"" + popupProps + "\">" + print + "</a>";

      }

      if (!string.IsNullOrEmpty(layoutTemplate)) {
        // The template receives the complete body at its {body} placeholder. Anything outside that
        // placeholder surrounds it.
        lit = layoutTemplate.Replace("{body}", lit);
      }
    }
    writer.Write(lit);

    //******** Responsive IFRAME support *******
    if (isSPFx) {
      // When hosted in an SPFx iframe, the script resizes the parent's iframe "AEIF_" plus the ifr
      // parameter to this control's scrollHeight once the page loads.
      string ifrm = System.Web.HttpContext.Current.Request.QueryString["ifr"];
      string si = "<script type=\"text/javascript\">\n";
      si += "window.onload=function() {window.parent.document.getElementById('AEIF_" + HttpUtility.JavaScriptStringEncode(ifrm) + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
      si += "</script>\n";
      writer.Write(si);
    }
    
    //******** DEBUG data *******
    if (lic != "") {
      writer.Write("<br>" + lic);
    }
    //******** LICENSING *******
    if (isTile && Licensed == 0) {
       writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.samplevendor.example/apps/page.asp?Q=5812' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2023 <a href='http://www.samplevendor.example' target=_blank>SAMPLE VENDOR LTD</a></div>");
    }

    // Trace lines added after this point, such as the cache-write entry, are not shown in this
    // response.
    if (trace && !traceSuppressed) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
        // Custom layouts make both link classes inherit the surrounding text colour.
        if (customLayout) {
      cssStyle += " .AEDRsublink {color:inherit !important} .AEDRlink {color:inherit !important}";
    }
    cssStyle += " .AEDRlink {font-weight:500;color:inherit}";

    // Each radio input is followed by its label, so the n-th tab's input is child 2n-1. The
    // selectors pair inputs with at most six panels.
    if (hasTabs) {
       cssStyle += " \r\n" +
        "                    .tabset {border-bottom: 1px solid #ccc;border-collapse:collapse}\r\n" +
        "                    .tabset input[type='radio'] {position: absolute; left: -200vw}\r\n" +
        "                    .tabset .tab-panel {display: none;}\r\n" +
        "                    .tabset input:first-child:checked ~ .tab-panels > .tab-panel:first-child,\r\n" +
        "                    .tabset input:nth-child(3):checked ~ .tab-panels > .tab-panel:nth-child(2),\r\n" +
        "                    .tabset input:nth-child(5):checked ~ .tab-panels > .tab-panel:nth-child(3),\r\n" +
        "                    .tabset input:nth-child(7):checked ~ .tab-panels > .tab-panel:nth-child(4),\r\n" +
        "                    .tabset input:nth-child(9):checked ~ .tab-panels > .tab-panel:nth-child(5),\r\n" +
        "                    .tabset input:nth-child(11):checked ~ .tab-panels > .tab-panel:nth-child(6) {display: block}\r\n" +
        "                    .tabset label {position: relative;display: inline-block;padding:0px 15px 10px 15px;cursor:pointer}\r\n" +
        "                    .tabset label:hover,\r\n" +
        "                    .tabset input:focus + label {color: #06c;}\r\n" +
        "                    .tabset input:checked + label {border-color:#ccc;border-bottom:2px solid #07c;margin-bottom:-1px}";
    }
    writer.Write("<style>" + cssStyle + "</style>");

    // ******** Write Cache **********
    if (htmlCacheDuration > 0) {
      HttpContext.Current.Cache.Insert(
        htmlCacheKey,
        lit,
        null,
        DateTime.Now.AddMinutes(htmlCacheDuration),
        System.TimeSpan.Zero
      );   
      if (trace) {
        dmp += "<li>HTML added to cache:" + htmlCacheKey;
      }
    }

  }
  }
}

/*
 * Drives the web part end to end through the shared TestSite fixture. Each test builds a page from
 * web part attributes, then gets or posts it through the example host and checks the HTML, mostly
 * through the list of rendered titles. Tests in the "site" collection run one after another on the
 * one fixture, so state they leave behind can reach later tests. That state includes the content
 * file, the personalization store and the mail folder. The cache test puts the content file back
 * in a finally block. The licence test replaces the whole personalization store with one entry
 * keyed to its own page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SeltaNia.Tests
{
    // One test a job of the web part, each through a page processed by the example host.
    [Collection("site")]
    public class JobTests
    {
        private readonly TestSite site;

        public JobTests(TestSite site) { this.site = site; }

        /// <summary>
        /// Raises the total, per-site and per-library limits to 20, so no limit cuts the list in
        /// tests that check something else.
        /// </summary>
        private const string Wide = "NbrItems='20' NbrItemsPerSite='20' NbrItemsPerLibrary='20' ";

        [Fact]
        public void ListShowsSizesHeaderFooterAndTheNoResultsText()
        {
            string html = site.Get(site.Page("size.aspx", Wide + "ShowFileSize='true' ShowDescription='true' ShowTimeDelta='false' Header='Latest' Footer='{count} of {libraries} at {url}' Options='body=Description'"));
            // Size and description appear only because ShowFileSize and ShowDescription are on.
            // The footer tokens {count}, {libraries} and {url} are filled in the rendered text.
            Assert.Contains("| 2 KB", html);
            Assert.Contains("first doc", html);
            Assert.Contains("Latest", html);
            Assert.Contains("5 of 0 at /size.aspx", html);
            // The Note value is HTML-encoded in each column, and the two extra columns are joined
            // by " | ".
            Assert.Contains("Q&amp;A &lt;draft&gt; | Q&amp;A &lt;draft&gt;", site.Get(site.Page("extra.aspx", Wide + "Options='extracolumn=Note|extracolumn2=Note'")));
            Assert.Contains("No documents found.", site.Get(site.Page("none.aspx", "Category='Nothing'")));
            Assert.Contains("Nothing here", site.Get(site.Page("none2.aspx", "Category='Nothing' Options='noresults=Nothing here'")));
        }

        [Fact]
        public void PerSiteLimitKeepsTheNewestOfEachSite()
        {
            // With one item per site, each site keeps only its newest document: Alpha from the top
            // site and Beta from the sub site.
            string html = site.Get(site.Page("persite.aspx", "NbrItems='20' NbrItemsPerSite='1' NbrItemsPerLibrary='20'"));
            Assert.Equal(new[] { "Alpha", "Beta" }, TestSite.Titles(html));
        }

        [Fact]
        public void GridGroupsBySiteLibraryOrColumn()
        {
            string bySite = site.Get(site.Page("grid.aspx", Wide + "TableLayout='true' GroupBySites='true' Header='[Title][Author]' Options='collapsegroups=1'"));
            Assert.Contains("<td style='padding-left:3px;font-size:12px;'>Title</td>", bySite);
            Assert.Contains("AEDRcollapseIcon1", bySite);
            Assert.Contains("function AEDRtoggle", bySite);
            // The home site's group row must come before the sub site's.
            Assert.True(bySite.IndexOf("Home</td></tr>") < bySite.IndexOf("Sub</td></tr>"));
            string byColumn = site.Get(site.Page("groupby.aspx", Wide + "Options='groupby=Category'"));
            // Column groups are ordered by value: Blue, then Green, then Red.
            Assert.True(byColumn.IndexOf(">Blue</p>") < byColumn.IndexOf(">Green</p>") && byColumn.IndexOf(">Green</p>") < byColumn.IndexOf(">Red</p>"));
        }

        [Fact]
        public void ItemTemplatesAndKpi()
        {
            Assert.Contains("class=AEDRcard", site.Get(site.Page("cards.aspx", "NbrItems='2' Options='itemtemplate=Cards'")));
            string custom = site.Get(site.Page("custom.aspx", "NbrItems='1' ShowSiteName='true' Options='itemtemplate=<b>{title}</b> by {author} in {site}'"));
            // The custom template's tokens are replaced by the linked title, the author's display
            // name and a link to the site.
            Assert.Contains("<b><a class=AEDRlink href='/Shared Documents/Alpha.docx' target=_blank >Alpha</a>", custom);
            Assert.Contains("by Ann Lee in <a class=AEDRsublink", custom);
            string kpi = site.Get(site.Page("kpi.aspx", Wide + "Options='kpi=1|kpilink=/all.aspx'"));
            Assert.Contains(">6</p>", kpi);
            Assert.Contains("window.location.href='/all.aspx'", kpi);
        }

        [Fact]
        public void PicturesOfAuthorsSitesAndFiles()
        {
            string authors = site.Get(site.Page("authors.aspx", "NbrItems='2' ShowPictures='Author'"));
            Assert.Contains("src='/pics/ann.png'", authors);
            Assert.Contains("src='/WebResource.axd?d=", authors);
            Assert.Contains("src='/logo-home.png'", site.Get(site.Page("icons.aspx", "NbrItems='1' ShowPictures='SiteIcon'")));
            // The file icon is the 32-pixel one, which is why the name starts with lg_.
            Assert.Contains("src='/_layouts/15/images/lg_icdocx.gif'", site.Get(site.Page("fileicon.aspx", "NbrItems='1' ShowPictures='FileIcon'")));
            Assert.Contains("src='/pics/red.png'", site.Get(site.Page("piccol.aspx", "NbrItems='1' DefaultThumbnail='/pics/red.png;column=Nothing'")));
        }

        [Fact]
        public void PagerPagesForwardAndBackByPostback()
        {
            string url = site.Page("paging.aspx", Wide + "PageSize='4'");
            string first = site.Get(url);
            // Five documents at four per page give two pages. On the first page one pager button
            // is rendered disabled.
            Assert.Contains("Page&nbsp;1 of 2", first);
            Assert.Contains("class=\"aspNetDisabled AEDRpager\"", first);
            // __EVENTTARGET names the control that raised the postback. Its prefix "paging" is the
            // part's ID, which follows the page name.
            string second = site.Post(url, first, "__EVENTTARGET", "paging$AEDRnext");
            Assert.Contains("Page&nbsp;2 of 2", second);
            // The second page holds only the fifth document.
            Assert.Equal(new[] { "Epsilon" }, TestSite.Titles(second));
            Assert.Contains("Page&nbsp;1 of 2", site.Post(url, second, "__EVENTTARGET", "paging$AEDRprev"));
        }

        [Fact]
        public void SearchToolbarFiltersByTextAndDropDown()
        {
            string url = site.Page("search.aspx", Wide + "Options='extracolumn=Category' SearchFilter='Name|Title;@Category/button=Go/reset=Clear'");
            string first = site.Get(url);
            Assert.Contains("<option value=\"Blue\">Blue</option>", first);
            Assert.Contains("resetAEDRfilter(\"search\",1)", first);
            // The text box matches any part of the title, so "amm" finds only Gamma.
            Assert.Equal(new[] { "Gamma" }, TestSite.Titles(site.Post(url, first, "search$AEDRsearchtbox0", "amm", "search$AEDRFilterButton", " Go ")));
            Assert.Equal(new[] { "Beta", "Gamma" }, TestSite.Titles(site.Post(url, first, "search$AEDRsearchcombo1", "Blue", "search$AEDRFilterButton", " Go ")));
            // The {uid} token is filled with the current user's id, which is ann in the default
            // content.
            Assert.Contains("value=\"ann\"", site.Get(site.Page("uid.aspx", "SearchFilter='Me|Title={uid}'")));
            // {today-4} keeps documents created on or after four days before today.
            Assert.Equal(new[] { "Alpha", "Beta" }, TestSite.Titles(site.Get(site.Page("since.aspx", Wide + "SearchFilter='Created>={today-4}'"))));
            Assert.Equal(new[] { "Delta.txt" }, TestSite.Titles(site.Get(site.Page("tabs.aspx", Wide + "Category='!Red' SearchFilter='*Flag=1,0'"))));
        }

        [Fact]
        public async Task FiltersByCategoryPropertySitesAndListType()
        {
            Assert.Equal(new[] { "Alpha", "Epsilon" }, TestSite.Titles(site.Get(site.Page("cat.aspx", Wide + "Category='Red'"))));
            Assert.Equal(new[] { "Beta", "Delta.txt" }, TestSite.Titles(site.Get(site.Page("include.aspx", Wide + "IncludeSites='sub'"))));
            Assert.Equal(new[] { "Alpha", "Gamma", "Epsilon" }, TestSite.Titles(site.Get(site.Page("exclude.aspx", Wide + "ExcludeLibraries='sub docs'"))));
            Assert.Equal(new[] { "Beta", "Gamma" }, TestSite.Titles(site.Get(site.Page("prop.aspx", Wide + "PropertyFilter=\"[Category] = 'Blue'\""))));
            Assert.Equal(new[] { "Photo" }, TestSite.Titles(site.Get(site.Page("pics.aspx", Wide + "ListType='Picture'"))));
            Assert.Equal(new[] { "Alpha", "Beta", "Delta.txt", "Epsilon", "Gamma" }, TestSite.Titles(site.Get(site.Page("byname.aspx", Wide + "Options='sortby=Name'"))).ToArray());
            Assert.Equal(new[] { "Beta", "Delta.txt" }, TestSite.Titles(site.Get(site.Page("sub/subonly.aspx", Wide + "SubsitesOnly='true'"))));
            Assert.Equal(new[] { "Beta", "Delta.txt" }, TestSite.Titles(site.Get(site.Page("sub/site.aspx", Wide + "IncludeSites='{site}'"))));
            // The filter has an unclosed bracket inside a quoted value, so it runs on another
            // task. If it takes over 60 seconds, the test fails instead of hanging the run.
            Task<string> unclosed = Task.Run(() => site.Get(site.Page("bracket.aspx", Wide + "PropertyFilter=\"[Category] = 'Blue' OR Title = 'Plan [draft'\"")));
            Assert.True(await Task.WhenAny(unclosed, Task.Delay(TimeSpan.FromSeconds(60))) == unclosed, "The property filter did not finish.");
            // The Blue clause still matches, and the title clause matches nothing.
            Assert.Equal(new[] { "Beta", "Gamma" }, TestSite.Titles(await unclosed));
            string missing = site.Get(site.Page("missing.aspx", Wide + "PropertyFilter=\"Colour = 'Red'\""));
            Assert.Empty(TestSite.Titles(missing));
            // An unknown column gives no items and a visible error message rather than an
            // exception.
            Assert.Contains("Filter Expression Error: Cannot find column [Colour].", missing);
            // The apostrophe is percent-encoded in the link and written as &#39; in the text.
            Assert.Contains("<a class=AEDRlink href='http://shop.test/men%27s' target=_blank >Men&#39;s wear</a>", site.Get(site.Page("links103.aspx", "SiteName='current/103'")));
        }

        [Fact]
        public void ConnectedProvidersFillTheFilterTokens()
        {
            string url = site.Page("conn.aspx", Wide + "PropertyFilter=\"[Category] = '{filter}'\"");
            // Without the query parameter the connected filter provides no value, so nothing
            // matches.
            Assert.Contains("No documents found.", site.Get(url));
            Assert.Equal(new[] { "Beta", "Gamma" }, TestSite.Titles(site.Get(url + "?filter=Blue")));
            // An apostrophe in the provided value must not break the filter expression: no items
            // and no error.
            string quoted = site.Get(url + "?filter=Bob's");
            Assert.Empty(TestSite.Titles(quoted));
            Assert.DoesNotContain("Filter Expression Error", quoted);
            // A second filter name maps to its own query parameter and token.
            Assert.Equal(new[] { "Alpha", "Epsilon" }, TestSite.Titles(site.Get(site.Page("conn2.aspx", Wide + "PropertyFilter=\"[Category] = '{filter2}'\"") + "?filter2=Red")));
            Assert.Single(TestSite.Titles(site.Get(site.Page("conncount.aspx", "NbrItems='-5' NbrItemsPerSite='20'") + "?filter=1")));
        }

        [Fact]
        public void SeveralSiteCollectionsAreMergedNewestFirst()
        {
            // Two site collections, separated by ';', are merged newest first and cut to three.
            Assert.Equal(new[] { "Alpha", "Zeta", "Beta" }, TestSite.Titles(site.Get(site.Page("multi.aspx", "NbrItems='3' NbrItemsPerSite='20' NbrItemsPerLibrary='20' SiteName='http://127.0.0.1:8080/;http://127.0.0.1:8080/sites/other'"))));
            // A trailing * matches every site collection URL with that prefix.
            Assert.Equal(new[] { "Zeta" }, TestSite.Titles(site.Get(site.Page("prefix.aspx", "SiteName='http://127.0.0.1:8080/sites/oth*'"))));
            Assert.Contains("Error: The site http://elsewhere.test/sites/x could not be found", site.Get(site.Page("unknown.aspx", "SiteName='http://127.0.0.1:8080/;http://elsewhere.test/sites/x'")));
        }

        [Fact]
        public void DataAndHtmlAreServedFromTheCache()
        {
            string url = site.Page("cached.aspx", "CacheDuration='5'");
            // With AEtrace=1 the trace shows where the data came from. The first request fills the
            // cache and the second reads it.
            Assert.Contains("Data added to cache", site.Get(url + "?AEtrace=1"));
            Assert.Contains("fetching Data from cache", site.Get(url + "?AEtrace=1"));
            // aecache=0 empties the cache for this request.
            Assert.Contains("Cache flushed", site.Get(url + "?AEtrace=1&aecache=0"));
            string html = site.Page("htmlcache.aspx", "Options='htmlcache=5'");
            site.Get(html);
            Assert.Contains("HTML fetched from cache", site.Get(html + "?AEtrace=1"));
            string collapse = site.Page("collapse.aspx", "GroupBySites='true' Options='htmlcache=5|collapsegroups=1'");
            site.Get(collapse);
            string cachedGroups = site.Get(collapse + "?AEtrace=1");
            Assert.Contains("HTML fetched from cache", cachedGroups);
            // HTML taken from the cache must still carry the toggle script and hidden style that
            // collapsed groups need.
            Assert.Contains("function AEDRtoggle", cachedGroups);
            Assert.Contains(".AEhidden {display:none !important}", cachedGroups);
            string perUser = site.Page("usercache.aspx", "Options='htmlcache=5|cachetype=1'");
            site.Get(perUser);
            string mine = site.Page("mine.aspx", "CacheDuration='5' Options='caml=<Where><Eq><FieldRef Name=\"Author\" /><Value Type=\"User\">{username}</Value></Eq></Where>'");
            site.Get(mine);
            // Makes user 2 current, because the sign-in reads currentUser from the content file.
            // The finally block puts user 1 back for the other tests.
            site.Content(TestSite.DefaultContent.Replace("currentUser='1'", "currentUser='2'"));
            try
            {
                // With cachetype=1 the HTML cache is kept per user, so the new user must not get
                // the first user's HTML.
                Assert.DoesNotContain("HTML fetched from cache", site.Get(perUser + "?AEtrace=1"));
                // The query's {username} now names the second user, so data cached for the first
                // must not be reused.
                Assert.Equal(new[] { "Gamma", "Beta" }, TestSite.Titles(site.Get(mine)));
            }
            finally { site.Content(TestSite.DefaultContent); }
        }

        [Fact]
        public void LicenceEvaluationExpiryAndInvalidKey()
        {
            // ToolPaneView=2 puts the manager in edit mode, so the zone renders the part's editor
            // parts, where the licence state is shown.
            Assert.Contains("30 day Evaluation period: 30 days left", site.Get(site.Page("eval.aspx", "") + "?ToolPaneView=2"));
            // The key is the lowercased path and the part ID, as the manager builds it. OnInit
            // loads the stored InstallDate into the part before it runs.
            File.WriteAllText(Path.Combine(site.Folder, "App_Data", "personalization.xml"),
                "<personalization><part key='/expired.aspx|expired' InstallDate='" + DateTime.Now.AddDays(-40).ToString("o") + "' /></personalization>");
            string expired = site.Get(site.Page("expired.aspx", ""));
            Assert.Contains("30 day Evaluation period has expired!", expired);
            Assert.Contains("Evaluation Version", expired);
            Assert.Empty(TestSite.Titles(expired));
            string invalid = site.Get(site.Page("invalid.aspx", "LicenseKey='XYZ-1-2'"));
            Assert.Contains("Invalid License Key", invalid);
            Assert.Empty(TestSite.Titles(invalid));
        }

        [Fact]
        public void TileDisabledAndTraceModes()
        {
            // wp=1 takes count, footer and other settings from the query string instead of the
            // part's attributes.
            string tile = site.Get(site.Page("tile.aspx", "") + "?wp=1&count=1&footer=EndOfTile");
            Assert.Single(TestSite.Titles(tile));
            Assert.Contains("Evaluation Version</font></a><br>", tile);
            Assert.Contains("EndOfTile", tile);
            string tileUrl = site.Page("tile2.aspx", "");
            // Text taken from the query string is HTML-encoded before it is written.
            Assert.Contains("Top &lt;10&gt;", site.Get(tileUrl + "?wp=1&count=1&header=Top%20%3C10%3E"));
            Assert.Contains("None &lt;1&gt;", site.Get(tileUrl + "?wp=1&category=Nothing&options=noresults=None%20%3C1%3E"));
            Assert.Contains("style='font-family:&#39;Segoe UI&#39;'>", site.Get(tileUrl + "?wp=1&count=1&options=titlecss=font-family:'Segoe%20UI'"));
            Assert.Equal(new[] { "Delta.txt" }, TestSite.Titles(site.Get(tileUrl + "?wp=1&category=Note=%25Q%26A")));
            Assert.Contains("getElementById('AEIF_frame1')", site.Get(site.Page("ifr.aspx", "") + "?ifr=frame1"));
            // A Title ending in /disabled turns the part off, so no documents are listed.
            Assert.Empty(TestSite.Titles(site.Get(site.Page("off.aspx", "Title='Docs/disabled'"))));
            // trace=1 writes the name of each page stage into the output.
            Assert.Contains("<b>PRERENDER</b>", site.Get(site.Page("trace.aspx", "Options='trace=1'")));
        }

        [Fact]
        public void UploadCommentsMailAndViewerLinks()
        {
            string html = site.Get(site.Page("links.aspx", Wide + "Options='upload=Upload|comments=1|email=Mail;me@test;you@test'"));
            Assert.Contains("List={00000000-0000-0000-0000-000000000003}", html);
            // The number in brackets is the document's comment count.
            Assert.Contains("&nbsp;(2)</span>", html);
            Assert.Contains("class=AEDRemail", html);
            // owa=1 adds ?web=1 so the document opens in the browser.
            Assert.Contains("href='/Shared Documents/Alpha.docx?web=1'", site.Get(site.Page("owa.aspx", "NbrItems='1' Options='owa=1'")));
            Assert.Contains("WordViewer.aspx?id=", site.Get(site.Page("o365.aspx", "NbrItems='1' Office365Links='true'")));
            Assert.Contains("Forms/DispForm.aspx?ID=1", site.Get(site.Page("detail.aspx", "NbrItems='1' TableLayout='true' Options='detailview=1'")));
        }

        [Fact]
        public void PrintPageShowsTheListedDocuments()
        {
            string html = site.Get(site.Page("print.aspx", "NbrItems='2' Options='extracolumn2=Category|print=Print list'"));
            // The print link names a cache entry that the print page reads the listed documents
            // from.
            Assert.Contains("/_layouts/15/SeltaNia/print.aspx?library=&cache=AEDRprintprint_1'", html);
            string print = site.Get("/_layouts/15/SeltaNia/print.aspx?library=Docs&cache=AEDRprintprint_1");
            Assert.Contains("<h2 id=\"heading\">Docs</h2>", print);
            Assert.Contains("<tr><td>Alpha</td><td>Red</td></tr><tr><td>Beta</td><td>Blue</td></tr></table>", print);
            // An unknown cache entry leaves the print page with nothing to show.
            Assert.Contains("There is nothing to print.", site.Get("/_layouts/15/SeltaNia/print.aspx?cache=gone"));
        }

        [Fact]
        public void SendPageMailsTheDocumentLink()
        {
            string url = "/_layouts/15/SeltaNia/email.aspx?library=http:%2F%2F127.0.0.1:8080%2Fsub%2FSub%20Docs&id=1&from=ann@test&to=bob@test&subject=For%20you&body=See:&text=Send%20it";
            string form = site.Get(url);
            Assert.Contains("Send it", form);
            Assert.Contains("value=\"bob@test\"", form);
            string mailFolder = Path.Combine(site.Folder, "App_Data", "mail");
            // The site's mail settings deliver to a pickup folder under App_Data, so each sent
            // message becomes one file there.
            Assert.Contains("The e-mail was sent.", site.Post(url, form, "to", "cora@test", "subject", "For you", "body", "See:", "send", "Send"));
            string mail = File.ReadAllText(Directory.GetFiles(mailFolder).Single());
            Assert.Contains("From: ann@test", mail);
            Assert.Contains("To: cora@test", mail);
            Assert.Contains("Subject: For you", mail);
            // The message body is followed by a line break and the document's full URL, which is
            // built from the library URL and the item with id 1.
            Assert.Contains("See:\r\nhttp://127.0.0.1:8080/sub/Sub%20Docs/Beta.pptx", mail);
            // An empty "to" makes the MailMessage constructor throw, so SendEmail answers false
            // and the page shows the error.
            Assert.Contains("Error: The e-mail could not be sent.", site.Post(url, form, "to", "", "subject", "For you", "body", "See:", "send", "Send"));
            // Only the first message's file exists, because the failed send wrote nothing.
            Assert.Single(Directory.GetFiles(mailFolder));
        }
    }
}

/*
 * Builds a throwaway ASP.NET site in a temporary folder and sends requests to it through an
 * AppHost created over that folder. The site gets copies of the example's bin, _layouts and
 * web.config, plus a content file and one page per test that are written here. xUnit shares one
 * instance across the "site" collection, so Content and Page rewrite files that later tests also
 * see. Get and Post return the response body only after asserting status 200. Post replays the
 * hidden fields scraped from an earlier response. Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using WebHost;
using Xunit;

namespace SeltaNia.Tests
{
    // A site folder with the example's bin, _layouts and web.config, a content file made here, and a page per test,
    // processed by ASP.NET through the example's host.
    public sealed class TestSite : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no dashes, so each fixture instance gets
        /// its own folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rollup-tests-" + Guid.NewGuid().ToString("N"));
        public readonly AppHost Host;

        public static string Day(int daysAgo, int hour = 10)
        {
            // Dates are relative to today, so the items keep the same ages whenever the tests run;
            // Day(1) gives yesterday at "10:00:00" in sortable form.
            return DateTime.Today.AddDays(-daysAgo).AddHours(hour).ToString("yyyy-MM-dd HH:mm:ss");
        }

        public TestSite()
        {
            // The example folder is four levels above the directory the test binaries run from.
            string example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
            Directory.CreateDirectory(Path.Combine(Folder, "App_Data"));
            Directory.CreateDirectory(Path.Combine(Folder, "sub"));
            // Every file under bin and _layouts is copied, including those in subfolders, and
            // keeps its path relative to the example.
            foreach (string file in new[] { "bin", "_layouts" }.SelectMany(folder => Directory.GetFiles(Path.Combine(example, folder), "*", SearchOption.AllDirectories)))
            {
                // Cutting the example path and one separator leaves a relative path starting with
                // "bin" or "_layouts", which is then rooted in Folder.
                string copy = Path.Combine(Folder, file.Substring(example.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            File.Copy(Path.Combine(example, "web.config"), Path.Combine(Folder, "web.config"));
            // The content file is written before the host is created, so the site has data from
            // its first request.
            Content(DefaultContent);
            Host = AppHost.Create(Folder);
        }

        // Two webs of the root site collection, three libraries, a links list, a second site collection, the comments list.
        public static string DefaultContent
        {
            get
            {
                // Gamma is the most recently modified item (Day(0)) even though it was created
                // five days ago; the comment list titles use port 8080, matching the port Get and
                // Post send.
                return @"<content currentUser='1'>
  <user id='1' name='Ann Lee' login='demo\ann' EMail='ann@test' Picture='/pics/ann.png' />
  <user id='2' name='Bob Stone' login='demo\bob' EMail='bob@test' Picture='' />
  <site url='/'>
    <web id='{00000000-0000-0000-0000-00000000000A}' url='/' title='Home' logo='/logo-home.png'>
      <list id='{00000000-0000-0000-0000-000000000001}' title='Documents' template='101' folder='Shared Documents' contributors='2'>
        <item ID='1' file='Alpha.docx' Title='Alpha' Author='1' Created='" + Day(1) + @"' Modified='" + Day(1) + @"' FileSizeDisplay='2048' Category='Red' Description='first doc' Flag='1' />
        <item ID='2' file='Gamma.pdf' Title='Gamma' Author='2' Created='" + Day(5) + @"' Modified='" + Day(0) + @"' FileSizeDisplay='500' Category='Blue' Flag='0' />
        <item ID='3' file='Folder1/Epsilon.xlsx' Title='Epsilon' Author='1' Created='" + Day(9) + @"' Modified='" + Day(9) + @"' FileSizeDisplay='100' Category='Red' Flag='1' />
        <item ID='4' file='Folder1' Title='Folder1' ContentType='Folder' Author='1' Created='" + Day(2) + @"' Modified='" + Day(2) + @"' />
        <item ID='5' file='Secret.docx' Title='Secret' Author='1' Created='" + Day(3) + @"' Modified='" + Day(3) + @"' readers='2' />
      </list>
      <list id='{00000000-0000-0000-0000-000000000002}' title='Pictures' template='109' folder='Pictures' contributors='2'>
        <item ID='1' file='Photo.jpg' Title='Photo' Author='2' Created='" + Day(4) + @"' Modified='" + Day(4) + @"' Category='Blue' />
      </list>
      <list id='{00000000-0000-0000-0000-0000000000C0}' title='AEComments' template='100' basetype='0' folder='Lists/AEComments'>
        <item ID='1' Title='http://127.0.0.1:8080/Shared Documents' ItemID='1' />
        <item ID='2' Title='http://127.0.0.1:8080/Shared Documents' ItemID='1' />
      </list>
    </web>
    <web id='{00000000-0000-0000-0000-00000000000B}' url='/sub' title='Sub' logo=''>
      <list id='{00000000-0000-0000-0000-000000000003}' title='Sub Docs' template='101' folder='Sub Docs'>
        <item ID='1' file='Beta.pptx' Title='Beta' Author='2' Created='" + Day(3) + @"' Modified='" + Day(3) + @"' FileSizeDisplay='3000000' Category='Blue' Flag='0' />
        <item ID='2' file='Delta.txt' Title='' Author='1' Created='" + Day(7) + @"' Modified='" + Day(7) + @"' Category='Green' Flag='1' Note='Q&amp;A &lt;draft&gt;' />
      </list>
      <list id='{00000000-0000-0000-0000-000000000103}' title='Links' template='103' folder='Lists/Links'>
        <item ID='1' Title='Shop' URL='http://shop.test/men&apos;s, Men&apos;s wear' Author='1' Created='" + Day(6) + @"' Modified='" + Day(6) + @"' />
      </list>
    </web>
  </site>
  <site url='/sites/other'>
    <web id='{00000000-0000-0000-0000-00000000000C}' url='/sites/other' title='Other' logo=''>
      <list id='{00000000-0000-0000-0000-000000000004}' title='Other Docs' template='101' folder='Other Docs'>
        <item ID='1' file='Zeta.docx' Title='Zeta' Author='2' Created='" + Day(2) + @"' Modified='" + Day(2) + @"' Category='Red' />
      </list>
    </web>
  </site>
</content>";
            }
        }

        public void Content(string xml)
        {
            File.WriteAllText(Path.Combine(Folder, "App_Data", "content.xml"), xml);
        }

        // A page holding the zone, the query string filter provider and one RensaTra with the given attributes.
        public string Page(string path, string attributes)
        {
            // The page's file name becomes the part's ID, so "list.aspx" gives a part with ID
            // "list".
            string id = Path.GetFileNameWithoutExtension(path);
            // The attributes are pasted into the tag unchanged, so they must be complete attribute
            // markup with their own quotes.
            File.WriteAllText(Path.Combine(Folder, path), @"<%@ Page Language='C#' %>
<html><head runat='server'><title>t</title></head><body><form runat='server'>
<wp:WebPartManager runat='server' ID='manager' />
<wp:WebPartZone runat='server' ID='zone'>
<sp:QueryStringFilterWebPart runat='server' ID='filter' QueryStringParameterName='filter' Hidden='true' />
<sp:QueryStringFilterWebPart runat='server' ID='filter2' QueryStringParameterName='filter2' Hidden='true' />
<sn:RensaTra runat='server' ID='" + id + "' " + attributes + @" />
</wp:WebPartZone></form></body></html>");
            return "/" + path;
        }

        public string Get(string url)
        {
            // Sends a GET with a Firefox User-Agent and no body.
            return Check(Host.Process("GET", url, new[] { "User-Agent: Mozilla/5.0 Firefox/120" }, null, 8080));
        }

        // Posts the form of an earlier answer back, with the given fields changed.
        public string Post(string url, string html, params string[] fields)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Only hidden inputs written with double quotes and with type, name, id and value in
            // exactly that order are picked up; their values are HTML-decoded.
            foreach (Match m in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form[m.Groups[1].Value] = HttpUtility.HtmlDecode(m.Groups[2].Value);
            // Fields are read as name/value pairs and override scraped values, so Post(url, html,
            // "filter", "x") sets form["filter"] to "x"; an odd count throws at fields[i + 1].
            for (int i = 0; i < fields.Length; i += 2) form[fields[i]] = fields[i + 1];
            // Content-Length below is the byte count of the UTF-8 body, not its character count.
            byte[] body = Encoding.UTF8.GetBytes(string.Join("&", form.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))));
            return Check(Host.Process("POST", url, new[] { "User-Agent: Mozilla/5.0 Firefox/120", "Content-Type: application/x-www-form-urlencoded", "Content-Length: " + body.Length }, body, 8080));
        }

        private static string Check(AppResponse response)
        {
            // The response text is the failure message, so a server error page shows in the test
            // output.
            Assert.True(response.Status == 200, response.Text);
            return response.Text;
        }

        // The document titles in the order the part shows them.
        public static List<string> Titles(string html)
        {
            // The pattern needs the unquoted class "AEDRlink" followed by a space, so AEDRsublink
            // anchors are not matched; the titles are returned without HTML decoding.
            return Regex.Matches(html, "class=AEDRlink [^>]*>([^<]*)</a>").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        public void Dispose()
        {
            // An IOException leaves the folder in place instead of failing the run.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Binds TestSite to [Collection("site")], so the test classes in that collection share one
    /// instance, which is disposed after the collection finishes.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<TestSite> { }
}

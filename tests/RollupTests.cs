/*
 * Checks that a RensaTra part limited to three items lists the expected document titles, each with
 * its author's name and a link to the web holding it.
 */
using System.Linq;
using Xunit;

namespace SeltaNia.Tests
{
    [Collection("site")]
    public class RollupTests
    {
        private readonly TestSite site;

        public RollupTests(TestSite site) { this.site = site; }

        [Fact]
        public void ListsTheNewestDocumentsOfTheSiteCollectionWithAuthorAndSite()
        {
            // Besides the item limit, the attributes set nine items per site and per library and
            // turn on site names.
            string html = site.Get(site.Page("list.aspx", "NbrItems='3' NbrItemsPerSite='9' NbrItemsPerLibrary='9' ShowSiteName='true'"));
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, TestSite.Titles(html));
            Assert.Contains("Ann Lee | <a class=AEDRsublink href='/' title='go to the Site..' target=_top>Home</a>", html);
            Assert.Contains(">Sub</a>", html);
        }
    }
}

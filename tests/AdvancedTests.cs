/*
 * These tests check the ticker's advanced mode, where SimpleMode is false. Each test writes a page
 * holding the part with chosen attributes, fetches it through the shared Site fixture and compares
 * the titles of the rendered entries. SearchScope widens which webs are searched, while the
 * content type and the start, end and ticker fields narrow the items. Fields or list types that
 * are not found produce error text instead of entries.
 */
using Xunit;

namespace BriteLix.Tests
{
    [Collection("site")]
    public class AdvancedTests
    {
        /// <summary>
        /// Each constant ends in a space so that attribute strings can be joined directly to form
        /// one tag.
        /// </summary>
        const string Advanced = "SimpleMode=\"false\" ListTypeName=\"Announcements\" GroupBy=\"Title\" SortDir=\"Asc\" ";
        const string Filters = "StartShowDateField=\"Display Start\" EndShowDateField=\"Display End\" ShowInTickerField=\"Show In Ticker\" ";
        readonly Site site;

        public AdvancedTests(Site site)
        {
            this.site = site;
            // A trial marker dated now is written before each test, so the part runs inside its
            // trial period.
            Site.Trial(0);
        }

        [Fact]
        public void EachSearchScopeGathersTheListTypeFromItsWebs()
        {
            // The scope value is appended with its quotes by each assert below.
            string filtered = Advanced + Filters + "ContentTypeId=\"0x010400A7D1\" SearchScope=";
            Assert.Equal(new[] { "Office move" }, Site.Titles(site.Get(site.Page("site", filtered + "\"Site\""))));
            // Each wider scope keeps the titles of the narrower one and adds more: Site gives one
            // title, SubTree two and SiteCollection three.
            Assert.Equal(new[] { "Office move", "Project kick-off" }, Site.Titles(site.Get(site.Page("subtree", filtered + "\"SubTree\""))));
            Assert.Equal(new[] { "Annual report published", "Office move", "Project kick-off" },
                         Site.Titles(site.Get(site.Page("collection", filtered + "\"SiteCollection\""))));
        }

        [Fact]
        public void TheFiltersKeepOnlyTheItemsThatPassEachOne()
        {
            Assert.Equal(new[] { "Office move" }, Site.Titles(site.Get(site.Page("allfilters", Advanced + Filters + "ContentTypeId=\"0x010400A7D1\""))));
            // Dropping the content type filter lets "Budget review" through as well.
            Assert.Equal(new[] { "Budget review", "Office move" }, Site.Titles(site.Get(site.Page("threefilters", Advanced + Filters))));
            // With no filter fields, all five announcements appear, in ascending title order.
            Assert.Equal(new[] { "Budget review", "Holiday party", "Office move", "Server upgrade", "Spring fair" },
                         Site.Titles(site.Get(site.Page("nofilter", Advanced))));
        }

        [Fact]
        public void ADisplayStartFieldOrListTypeThatIsNotFoundShowsTheErrorText()
        {
            string html = site.Get(site.Page("nostart", Advanced + "StartShowDateField=\"Nope\""));
            Assert.Contains("Field 'Nope' is not found!. Check Property 'Display Start Field'", html);
            // On error the page has no pauseContent entries at all.
            Assert.Empty(Site.Entries(html));

            // Removing "Announcements" leaves ListTypeName empty.
            html = site.Get(site.Page("notype", Advanced.Replace("Announcements", "")));
            Assert.Contains("List Type is not found. Check Property 'List Type'.", html);
            Assert.Empty(Site.Entries(html));
        }
    }
}

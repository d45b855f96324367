/*
 * Runs the ticker web part against a shared test site and checks its rendered HTML: entry order
 * and markup, link and text encoding, repeated single items, trial expiry, error texts for a
 * missing list or sort field, and tag repair. Each page test sets the trial state with Site.Trial
 * before fetching a page built by site.Page, then splits the result with Site.Entries and
 * Site.Titles.
 */
using System;
using System.Collections.Generic;
using Lorlevo.SPS2010.WebParts.BriteLix;
using Xunit;

namespace BriteLix.Tests
{
    /// <summary>
    /// xUnit gives every test class in the "site" collection the same Site instance through the
    /// constructor, so these tests share one site.
    /// </summary>
    [Collection("site")]
    public class TickerTests
    {
        readonly Site site;

        public TickerTests(Site site) { this.site = site; }

        [Fact]
        public void SimpleModeShowsTheListsItemsInSortOrderThenTheTrialEntry()
        {
            // Site.Trial is static, so every test sets it again rather than relying on the state
            // another test left behind.
            Site.Trial(0);
            string html = site.Get(site.Page("simple", "ListName=\"News\" DateField=\"Start Date\" EndDateField=\"End Date\" " +
                                               "DescriptionField=\"Body\" DescrCount=\"60\" ImageField=\"Picture\" GroupBy=\"Start Date\" SortDir=\"Asc\""));
            List<string> entries = Site.Entries(html);

            Assert.Equal(new[] { "Server upgrade", "Budget review", "Office move", "Holiday party", "Spring fair" }, Site.Titles(html));
            // Five item titles plus one trailing trial-notice entry make six entries.
            Assert.Equal(6, entries.Count);
            // The third entry shows the date range, a link whose Source query value is URL-encoded
            // and whose ampersand is HTML-escaped, the image at 80 by 60, and the description cut
            // off, closed with its paragraph tag, then followed by an ellipsis.
            Assert.Equal("<br/><span class=\"ws_date\">" + new DateTime(2026, 11, 2).ToShortDateString() + "-" + new DateTime(2026, 11, 6).ToShortDateString() + "</span><br/>" +
                         "<span class=\"ws_title\"><a href=\"http://127.0.0.1/teams/Lists/News/DispForm.aspx?ID=1&amp;Source=%2Fsimple.aspx\">Office move</a></span><br/>" +
                         "<span class=\"ws_description\"><span class=\"ws_image_span\"><a href=\"http://127.0.0.1/teams/Lists/News/DispForm.aspx?ID=1&amp;Source=%2Fsimple.aspx\">" +
                         "<img src=\"/images/news.svg\" class=\"ws_image\"  width=\"80\"  height=\"60\" /></a></span>" +
                         "<p>The teams move to the <b>new building on Elm Street</b></p>...</span><br/>", entries[2]);
            Assert.Equal("Lorlevo List Ticker and Aggregator - Trial Version", entries[5]);
            Assert.Contains("<a class=\"ms-addnew\" href=\"/teams/Lists/News/AllItems.aspx\">All Items</a>", html);
        }

        [Fact]
        public void ADocumentsLinkAndDescriptionReachTheEntryAsTheyAre()
        {
            Site.Trial(0);
            string entry = Site.Entries(site.Get(site.Page("documents", "ListName=\"Documents\" DescriptionField=\"Body\"")))[0];
            // The apostrophe in the link reaches the HTML as an entity and the space as %20.
            Assert.Contains("<a href=\"http://127.0.0.1/teams/Documents/O&#39;Brien%20notes.txt\">Meeting notes</a>", entry);
            Assert.Contains(@"Saved from C:\new\reports.", entry);
        }

        [Fact]
        public void OneItemIsShownTwice()
        {
            Site.Trial(0);
            List<string> entries = Site.Entries(site.Get(site.Page("one", "ListName=\"Notices\" ImageField=\"Photo\"")));

            // The same item appears twice, plus the trial entry.
            Assert.Equal(3, entries.Count);
            Assert.Equal(entries[0], entries[1]);
            // Without size settings, the image tag has no width or height attributes.
            Assert.Contains("<img src=\"/images/news.svg\" class=\"ws_image\" />", entries[0]);
        }

        [Fact]
        public void WithoutATrialMarkerOrWithOneOlderThan30DaysTheTrialHasExpired()
        {
            string page = site.Page("trial", "ListName=\"News\"");
            // Both a null marker and one 31 days old must give the expired text and no item
            // titles.
            foreach (int? daysAgo in new int?[] { null, 31 })
            {
                Site.Trial(daysAgo);
                string html = site.Get(page);
                Assert.Equal("Trial version expired.", Site.Entries(html)[0]);
                Assert.DoesNotContain("ws_title", html);
            }
        }

        [Fact]
        public void AListOrSortFieldThatIsNotFoundShowsTheErrorText()
        {
            Site.Trial(0);
            string html = site.Get(site.Page("nolist", "ListName=\"Nope\""));
            Assert.Contains("List is not found. Check Property 'List Name'.", html);
            Assert.Empty(Site.Entries(html));

            html = site.Get(site.Page("nosort", "ListName=\"News\" GroupBy=\"Nope\""));
            Assert.Contains("Field 'Nope' is not found!. Check Property 'Sort By Field'", html);
            Assert.Empty(Site.Entries(html));
        }

        [Fact]
        public void GetValidHtmlClosesTheTagsThatACutLeavesOpen()
        {
            Lorlevo.SPS2010.WebParts.BriteLix.BriteLix part = new Lorlevo.SPS2010.WebParts.BriteLix.BriteLix();
            // The unclosed p and div are closed in reverse order, while br, img and the already
            // closed b get no extra tags.
            Assert.Equal("<div><p>one <br/> two <img src='x'/> <b>three</b> four</p></div>",
                         part.GetValidHtml("<div><p>one <br/> two <img src='x'/> <b>three</b> four"));
            Assert.Equal("<p>kept</p>", part.GetValidHtml("<p>kept</p>"));
            Assert.Equal("plain text", part.GetValidHtml("plain text"));
        }
    }
}

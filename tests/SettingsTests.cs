/*
 * These tests drive the tool pane that the page shows for the ticker. Each test reads the pane's
 * select options, fills the form as a browser would and posts Apply or an auto-postback, then
 * checks both the pane and the ticker. A fresh GET after the POST shows that applied settings are
 * kept across requests. Options marks the selected option with "*".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteLix.Tests
{
    [Collection("site")]
    public class SettingsTests
    {
        /// <summary>
        /// The shared ticker settings are a list named Notices, with Body cut to 1000 characters,
        /// grouped by title in ascending order.
        /// </summary>
        const string Part = "ListName=\"Notices\" DescriptionField=\"Body\" DescrCount=\"1000\" GroupBy=\"Title\" SortDir=\"Asc\" ListTypeName=\"Announcements\"";
        readonly Site site;

        public SettingsTests(Site site)
        {
            this.site = site;
            // A trial marker dated now is written before each test.
            Site.Trial(0);
        }

        /// <summary>
        /// Finds the select whose title is toolTip and returns its options' texts, with "*" before
        /// the selected one: `&lt;option selected="selected" value="x"&gt;Notices&lt;/option&gt;`
        /// gives "*Notices".
        /// </summary>
        static List<string> Options(string html, string toolTip) =>
            Regex.Matches(Regex.Match(html, "<select [^>]*title=\"" + toolTip + "\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value,
                          "<option (selected=\"selected\" )?value=\"[^\"]*\">([^<]*)</option>")
                 .Cast<Match>().Select(m => (m.Groups[1].Success ? "*" : "") + m.Groups[2].Value).ToList();

        [Fact]
        public void ThePaneOffersTheSitesChoicesWithThePartsValuesSelected()
        {
            string html = site.Get(site.Page("pane", Part + " SimpleMode=\"false\"", true));
            // The leading "" is an empty option offered before the site's lists.
            Assert.Equal(new[] { "", "Documents", "News", "*Notices" }, Options(html, "Select list name"));
            // Long names are cut to a fixed length ending in "...", so two different names can
            // show the same text.
            Assert.Equal(new[] { "*All Content Types", "Announcement", "Item", "Press Release", "Quarterly Results Summary F...", "Quarterly Results Summary F..." },
                         Options(html, "Select content type"));
            Assert.Equal(new[] { "*Announcements", "Custom List", "Document Library", "Issue Tracking For Customer...", "Issue Tracking For Customer..." },
                         Options(html, "Select list type"));
            Assert.Equal(new[] { "*Ascending", "Descending" }, Options(html, "Select Sorting Direction"));
        }

        [Fact]
        public void ApplySavesTheSettingsAndTheTickerFollowsThem()
        {
            string page = site.Page("apply", Part, true);
            string html = site.Get(page);
            Dictionary<string, string> form = Site.Form(html);
            form[Site.Named(html, "Select list name")] = "News";
            form[Site.Named(html, "Display first X characters of Description")] = "20";
            form[Site.Named(html, "Select Sorting Direction")] = "Desc";
            // Form skips submit inputs, so the Apply button's generated name is found in the
            // markup and added by hand, as a browser posts the clicked button.
            form[Regex.Match(html, "<input type=\"submit\" name=\"([^\"]*)\" value=\"Apply\"").Groups[1].Value] = "Apply";

            // The POST response and a later GET must agree, which proves the applied values
            // outlived the request that saved them.
            foreach (string shown in new[] { site.Post(page, form), site.Get(page) })
            {
                // Descending order and the News list both come from the applied form.
                Assert.Equal(new[] { "Spring fair", "Server upgrade", "Office move", "Holiday party", "Budget review" }, Site.Titles(shown));
                // With a count of 20, the description is cut and ends in "...".
                Assert.Contains("<span class=\"ws_description\">Stands can be...</span>", Site.Entries(shown)[0]);
            }
        }

        [Fact]
        public void ADescriptionCountThatIsNotANumberKeepsTheOldCountAndTheOtherValuesAreSaved()
        {
            string page = site.Page("badcount", "ListName=\"News\" DescriptionField=\"Body\" DescrCount=\"20\" GroupBy=\"Title\" SortDir=\"Asc\" ListTypeName=\"Announcements\"", true);
            string html = site.Get(page);
            Dictionary<string, string> form = Site.Form(html);
            // A value that is not a number goes to the description count, while the sort direction
            // changes as well.
            form[Site.Named(html, "Display first X characters of Description")] = "many";
            form[Site.Named(html, "Select Sorting Direction")] = "Desc";
            form[Regex.Match(html, "<input type=\"submit\" name=\"([^\"]*)\" value=\"Apply\"").Groups[1].Value] = "Apply";
            site.Post(page, form);

            html = site.Get(page);
            // "Spring fair" first shows that Desc was saved despite the bad count.
            Assert.Equal("Spring fair", Site.Titles(html)[0]);
            Assert.Contains("<span class=\"ws_description\">Stands can be...</span>", Site.Entries(html)[0]);
            // The count box still shows the old 20.
            Assert.Contains("value=\"20\"", Regex.Match(html, "<input [^>]*title=\"Display first X characters of Description\"").Value);
        }

        [Fact]
        public void SimpleModeShowsOrHidesTheAdvancedTableAndAWiderScopeDisablesTheListPicker()
        {
            string page = site.Page("modes", Part, true);
            string html = site.Get(page);
            // Simple mode is the default, so the advanced table is absent at first.
            Assert.DoesNotContain("Advanced Settings", html);
            string simpleMode = Site.Named(html, "Data Roller Mode");

            Dictionary<string, string> form = Site.Form(html);
            // Leaving the checkbox out of the form unchecks it, and naming it in __EVENTTARGET
            // makes ASP.NET treat the post as that control's postback.
            form.Remove(simpleMode);
            form["__EVENTTARGET"] = simpleMode;
            html = site.Post(page, form);
            Assert.Contains("Advanced Settings", html);
            Assert.Equal(new[] { "", "Documents", "News", "*Notices" }, Options(html, "Select list name"));

            form = Site.Form(html);
            form[Site.Named(html, "Select search scope")] = "Current Site and Sub Sites";
            form["__EVENTTARGET"] = Site.Named(html, "Select search scope");
            html = site.Post(page, form);
            // A scope wider than the current site disables the list picker. Form then leaves the
            // picker out, because it skips disabled selects.
            Assert.Matches("<select [^>]*disabled=\"disabled\"[^>]*title=\"Select list name\"", html);
            // "*" on the empty option shows that no list is selected once the picker is disabled.
            Assert.Equal(new[] { "*", "Documents", "News", "Notices" }, Options(html, "Select list name"));

            form = Site.Form(html);
            // Posting "on" checks the box again and returns to simple mode.
            form[simpleMode] = "on";
            form["__EVENTTARGET"] = simpleMode;
            Assert.DoesNotContain("Advanced Settings", site.Post(page, form));
        }
    }
}

/*
 * This test runs the ticker's scroller script in Node with a fake setTimeout and checks that
 * entries rotate with the given delay. It also checks that the ticker's stylesheet defines each
 * class that the entries use. Both files are fetched from the web part's resource folder in the
 * example site, and a node executable must be on the path.
 */
using System.Diagnostics;
using Xunit;

namespace BriteLix.Tests
{
    [Collection("site")]
    public class ScrollerTests
    {
        /// <summary>
        /// This is the resource path the example site serves for the BriteLix assembly.
        /// </summary>
        const string Resources = "/_wpresources/BriteLix/1.0.0.0__b53260305f33423e/";
        readonly Site site;

        public ScrollerTests(Site site) { this.site = site; }

        [Fact]
        public void TheScrollerShowsEachEntryInTurnForTheDelayAndTheStylesCoverTheTickersClasses()
        {
            // The replacement setTimeout only stores the callback and its delay, so each call to
            // pending() advances the scroller one step without waiting.
            string script = site.Get(Resources + "LorlevoListTicker.js") + @"
                var pending, delays = [], shown = [], div = {};
                setTimeout = function (next, delay) { pending = next; delays.push(delay); };
                new pausescroller(['a', 'b', 'c'], div, 3000);
                for (var i = 0; i < 4; i++) { shown.push(div.innerHTML); pending(); }
                console.log(shown.join(',') + ' ' + delays.join(','));";
            Process node = Process.Start(new ProcessStartInfo("node") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
            node.StandardInput.Write(script);
            node.StandardInput.Close();
            // Four snapshots wrap from c back to a. There are five delays: one scheduled by the
            // constructor and one more for each of the four steps.
            Assert.Equal("a,b,c,a 3000,3000,3000,3000,3000", node.StandardOutput.ReadToEnd().Trim());

            string css = site.Get(Resources + "LorlevoListTicker.css");
            // The trailing space in the search means a rule written as ".ws_title{" would not
            // match.
            foreach (string name in new[] { "websioscroller", "ws_date", "ws_title", "ws_description", "ws_image_span", "ws_image" })
                Assert.Contains("." + name + " ", css);
        }
    }
}

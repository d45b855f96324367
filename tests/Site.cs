/*
 * The example site runs inside the test process: the fixture copies example/ into a fresh
 * temporary folder and starts Host there in its own ASP.NET domain. Tests write .aspx pages into
 * that folder with Page, then run them through Host.Process with Get or Post. Any status other
 * than 200 fails the test. The static helpers read rendered HTML with regular expressions and
 * rebuild a browser's form post. The trial marker is a file in a fixed machine-wide folder, so
 * only one Site fixture exists and Dispose removes the marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using BriteLix.Example;
using Xunit;

namespace BriteLix.Tests
{
    /// <summary>
    /// Test classes marked [Collection("site")] share one Site instance and do not run in parallel
    /// with each other, which the shared marker file needs.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<Site> { }

    // The example site in-process, as its host runs it: a copy of example/ in a temporary folder,
    // with pages that the tests write, and the web part's trial marker.
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// This folder sits under Common Program Files and is written with Windows backslashes.
        /// </summary>
        static readonly string MarkerFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\Microsoft Shared\Web Server Extensions\14\template\images";
        /// <summary>
        /// A new GUID per fixture keeps the copies of separate runs apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "britelix-" + Guid.NewGuid().ToString("N"));
        readonly Host host;

        public Site()
        {
            // The example folder is found four levels above the test assembly's folder.
            string example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
            // Paths containing "/obj/" are left out of the copy.
            foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/obj/")))
            {
                // Removing the example prefix keeps each file's relative path: example/Web.config
                // becomes folder/Web.config.
                string copy = folder + file.Substring(example.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", folder);
        }

        public void Dispose()
        {
            // Trial(null) deletes the marker without writing a new one.
            Trial(null);
            Directory.Delete(folder, true);
        }

        // A trial marker placed the given number of days ago, or none.
        public static void Trial(int? daysAgo)
        {
            string marker = MarkerFolder + @"\edwlta.jpg";
            // The marker is removed first, so every call starts from no marker.
            File.Delete(marker);
            if (daysAgo == null) return;
            Directory.CreateDirectory(MarkerFolder);
            File.WriteAllText(marker, "trial");
            // The marker's age comes from its last write time: with daysAgo 3, it is set to now
            // minus three days.
            File.SetLastWriteTime(marker, DateTime.Now.AddDays(-daysAgo.Value));
        }

        // Writes a page holding a BriteLix with these attributes, and the tool pane for it when asked.
        public string Page(string name, string attributes, bool pane = false)
        {
            // With pane set, Page_PreInit assigns SelectedWebPart before controls initialise. This
            // order is required because ToolPane.OnInit asks SelectedWebPart for its tool parts.
            File.WriteAllText(Path.Combine(folder, name + ".aspx"),
                "<%@ Page Language=\"C#\" %>" +
                "<%@ Register TagPrefix=\"lx\" Namespace=\"Lorlevo.SPS2010.WebParts.BriteLix\" Assembly=\"BriteLix\" %>" +
                "<%@ Register TagPrefix=\"sp\" Namespace=\"Microsoft.SharePoint.WebPartPages\" Assembly=\"Microsoft.SharePoint\" %>" +
                (pane ? "<script runat=\"server\">void Page_PreInit(object s, EventArgs e) { Pane.SelectedWebPart = Ticker; }</script>" : "") +
                "<form runat=\"server\"><lx:BriteLix ID=\"Ticker\" runat=\"server\" " + attributes + " />" +
                (pane ? "<sp:ToolPane ID=\"Pane\" runat=\"server\" />" : "") + "</form>");
            // The return value is the page's URL path within the site.
            return "/" + name + ".aspx";
        }

        public string Get(string path) => Request("GET", path, null, null);

        /// <summary>
        /// Keys and values are escaped with EscapeDataString and joined with "&amp;", so a space is
        /// sent as %20.
        /// </summary>
        public string Post(string path, Dictionary<string, string> form) =>
            Request("POST", path, "application/x-www-form-urlencoded",
                    string.Join("&", form.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));

        string Request(string verb, string path, string contentType, string body)
        {
            byte[] reply = host.Process(verb, new Uri("http://127.0.0.1" + path), contentType,
                                        Encoding.UTF8.GetBytes(body ?? ""), out int status, out string type);
            string text = Encoding.UTF8.GetString(reply);
            // The response text becomes the failure message, so an error page is shown when the
            // status is not 200.
            Assert.True(status == 200, text);
            return text;
        }

        // The ticker's entries, as the startup script that fills pauseContent gives them.
        public static List<string> Entries(string html) =>
            Regex.Matches(html, @"pauseContent\[\d+\] = '((?:[^'\\]|\\.)*)';").Cast<Match>().Select(m => Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1")).ToList();

        // The titles that the entries link, in order.
        public static List<string> Titles(string html) =>
            Entries(html).Select(e => Regex.Match(e, "<span class=\"ws_title\"><a [^>]*>([^<]*)</a>").Groups[1].Value).Where(t => t != "").Distinct().ToList();

        // What a browser posts from the page's form: hidden and text inputs, checked boxes, selected options.
        public static Dictionary<string, string> Form(string html)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input [^>]*>"))
            {
                string type = Attribute(input.Value, "type"), name = Attribute(input.Value, "name");
                // Since && binds tighter than ||, only checkboxes without checked= are skipped.
                // Submit inputs and disabled inputs are skipped too.
                if (type == "submit" || input.Value.Contains("disabled=") || type == "checkbox" && !input.Value.Contains("checked=")) continue;
                // A checked box without a value posts "on", and any other input without a value
                // posts "".
                form[name] = Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : "");
            }
            foreach (Match select in Regex.Matches(html, "<select ([^>]*)>(.*?)</select>", RegexOptions.Singleline))
            {
                if (select.Groups[1].Value.Contains("disabled=")) continue;
                // The option marked selected is used, or else the first option, as a browser does
                // for a single select.
                Match option = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (!option.Success) option = Regex.Match(select.Groups[2].Value, "<option value=\"([^\"]*)\"");
                form[Attribute(select.Value, "name")] = WebUtility.HtmlDecode(option.Groups[1].Value);
            }
            return form;
        }

        // The form name of the control with this tool tip.
        public static string Named(string html, string toolTip)
        {
            // Two layouts are matched: a name followed by the title in the same tag, or a title on
            // an element that directly wraps an input carrying the name. Whichever group matched
            // is returned.
            Match control = Regex.Match(html, "name=\"([^\"]*)\"[^<>]*title=\"" + toolTip + "\"|title=\"" + toolTip + "\"><input [^>]*name=\"([^\"]*)\"");
            return control.Groups[1].Success ? control.Groups[1].Value : control.Groups[2].Value;
        }

        static string Attribute(string tag, string name)
        {
            // The attribute must be preceded by a space and written in double quotes, and its
            // value is HTML-decoded.
            Match value = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : null;
        }
    }
}

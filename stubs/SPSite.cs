// A plain stand-in for SharePoint's site object model, written from what src/ calls: the site
// collection, its webs, the request's context and elevated code. The site is read from an XML file
// (the setting SPSiteFile) and the current web is the one at the setting SPWebUrl.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext context = (SPContext)http.Items[typeof(SPContext)];
                if (context == null)
                {
                    XElement data = XDocument.Load(http.Server.MapPath(WebConfigurationManager.AppSettings["SPSiteFile"])).Root;
                    SPSite site = new SPSite(data, http.Request.Url.GetLeftPart(UriPartial.Authority));
                    context = new SPContext { Site = site, Web = site.Find(WebConfigurationManager.AppSettings["SPWebUrl"]) };
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }
    }

    public class SPSite
    {
        internal readonly string Url;
        internal readonly List<SPListTemplate> Templates;
        public SPWeb RootWeb { get; }

        internal SPSite(XElement site, string url)
        {
            Url = url;
            Templates = site.Elements("listTemplate").Select(t => new SPListTemplate(t)).ToList();
            RootWeb = new SPWeb(this, null, site.Element("web"));
        }

        public SPWeb OpenWeb(Guid id) => Find(RootWeb.AllWebs(), w => w.ID == id, id);

        internal SPWeb Find(string url) => Find(RootWeb.AllWebs(), w => w.ServerRelativeUrl == url, url);

        internal static T Find<T>(IEnumerable<T> all, Func<T, bool> match, object key) =>
            all.FirstOrDefault(match) ?? throw new ArgumentException(key + " is not found.");

        internal static Guid IdOf(string key) => new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(key)));
    }

    public class SPWeb : IDisposable
    {
        internal readonly SPSite Site;
        internal readonly List<SPWeb> Webs;
        public Guid ID { get; }
        public string ServerRelativeUrl { get; }
        public SPWeb ParentWeb { get; }
        public SPFieldCollection Fields { get; }
        public SPContentTypeCollection ContentTypes { get; }
        public SPListCollection Lists { get; }
        public SPListTemplateCollection ListTemplates => new SPListTemplateCollection(Site.Templates);

        internal SPWeb(SPSite site, SPWeb parent, XElement web)
        {
            Site = site;
            ParentWeb = parent;
            ServerRelativeUrl = (string)web.Attribute("url");
            ID = SPSite.IdOf(ServerRelativeUrl);
            Fields = new SPFieldCollection(web.Elements("field").Select(f => new SPField(f)));
            ContentTypes = new SPContentTypeCollection(web.Elements("contentType").Select(c => new SPContentType(c)));
            Lists = new SPListCollection(web.Elements("list").Select(l => new SPList(this, l)));
            Webs = web.Elements("web").Select(w => new SPWeb(site, this, w)).ToList();
        }

        internal IEnumerable<SPWeb> AllWebs() => new[] { this }.Concat(Webs.SelectMany(w => w.AllWebs()));

        /// <summary>
        /// Dispose does nothing in this stub, whereas SharePoint's SPWeb releases the resources it
        /// holds when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// This stub only invokes the delegate, unlike SharePoint, which runs it under the
        /// application pool's identity.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated code) => code();
    }

    public class SPCollection<T> : IEnumerable where T : class
    {
        internal readonly List<T> Items;

        internal SPCollection(IEnumerable<T> items) { Items = items.ToList(); }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}

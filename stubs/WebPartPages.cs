// A plain stand-in for SharePoint's web part pages that src/ calls: the web part, its tool parts and
// the tool pane that shows them for the selected web part. As SharePoint saves a web part's settings
// when they are applied, the applied values of its Personalizable properties are kept while the host
// runs and given back to that part on later requests, over its markup.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : Control, INamingContainer
    {
        static readonly Dictionary<string, Dictionary<string, object>> saved = new Dictionary<string, Dictionary<string, object>>();

        public string Height { get; set; } = "";

        public virtual ToolPart[] GetToolParts() => new ToolPart[0];

        string Key => Page.AppRelativeVirtualPath + "|" + UniqueID;

        IEnumerable<PropertyInfo> Settings => GetType().GetProperties().Where(p => p.IsDefined(typeof(PersonalizableAttribute), true));

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            lock (saved)
                if (saved.TryGetValue(Key, out Dictionary<string, object> values))
                    foreach (PropertyInfo setting in Settings) setting.SetValue(this, values[setting.Name]);
        }

        internal void SaveSettings()
        {
            lock (saved) saved[Key] = Settings.ToDictionary(p => p.Name, p => p.GetValue(this));
        }
    }

    public class ToolPart : Control, INamingContainer
    {
        public string Title { get; set; }
        public PartChromeState ChromeState { get; set; }
        public ToolPane ParentToolPane { get; internal set; }

        public virtual void ApplyChanges() { }
    }

    public class WebPartToolPart : ToolPart { }

    public class ToolPane : Control, INamingContainer
    {
        public WebPart SelectedWebPart { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ToolPart[] parts = SelectedWebPart.GetToolParts();
            foreach (ToolPart part in parts)
            {
                part.ParentToolPane = this;
                Controls.Add(part);
            }
            Button apply = new Button { Text = "Apply" };
            apply.Click += delegate
            {
                foreach (ToolPart part in parts) part.ApplyChanges();
                SelectedWebPart.SaveSettings();
            };
            Controls.Add(apply);
        }
    }
}

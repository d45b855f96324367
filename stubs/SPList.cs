// A plain stand-in for SharePoint's lists, items, fields, content types and list templates, read
// from the site's XML file. Items hold typed values by the fields' internal names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Publishing.Fields;

namespace Microsoft.SharePoint
{
    public enum SPBaseType { GenericList = 0, DocumentLibrary = 1 }

    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, Announcements = 104 }

    public class SPListCollection : SPCollection<SPList>
    {
        internal SPListCollection(IEnumerable<SPList> lists) : base(lists) { }

        public SPList this[string title] => SPSite.Find(Items, l => l.Title == title, title);

        public SPList this[Guid id] => SPSite.Find(Items, l => l.ID == id, id);
    }

    public class SPList
    {
        static readonly string[] BuiltInFields = { "ID", "Title", "ContentTypeId", "GUID", "EncodedAbsUrl" };
        internal readonly SPWeb ParentWeb;
        internal readonly List<SPListItem> Items;
        public string Title { get; }
        public Guid ID { get; }
        public SPFieldCollection Fields { get; }
        public SPListTemplateType BaseTemplate { get; }
        public SPBaseType BaseType { get; }

        internal SPList(SPWeb web, XElement list)
        {
            ParentWeb = web;
            Title = (string)list.Attribute("title");
            // The list's ID here is an MD5 hash of the web URL plus the title, so it is the same
            // on every run, unlike SharePoint, which gives each list a new GUID when the list is
            // created. Items' GUID values are derived the same way below.
            ID = SPSite.IdOf(web.ServerRelativeUrl + "/" + Title);
            BaseTemplate = (SPListTemplateType)(int)list.Attribute("template");
            BaseType = web.Site.Templates.First(t => t.Type == BaseTemplate).BaseType;
            Fields = new SPFieldCollection(BuiltInFields.Select(n => new SPField(n, n, "Text"))
                .Concat(list.Elements("field").Select(f => new SPField(f))));
            Items = list.Elements("item").Select(i => new SPListItem(this, i)).ToList();
        }

        internal string RootFolder => ParentWeb.ServerRelativeUrl.TrimEnd('/') +
            (BaseType == SPBaseType.DocumentLibrary ? "/" : "/Lists/") + Title;

        public string DefaultViewUrl => RootFolder + (BaseType == SPBaseType.DocumentLibrary ? "/Forms" : "") + "/AllItems.aspx";

        public SPListItem GetItemById(int id) => SPSite.Find(Items, i => (int)i["ID"] == id, id);
    }

    public class SPListItem
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public SPList ParentList { get; }

        internal SPListItem(SPList list, XElement item)
        {
            ParentList = list;
            int id = (int)item.Attribute("ID");
            values["ID"] = id;
            // Every item here has ContentTypeId "0x01", whereas SharePoint stores the ID of the
            // item's own content type.
            values["ContentTypeId"] = "0x01";
            foreach (XElement value in item.Elements())
            {
                SPField field = list.Fields[value.Name.LocalName];
                values[field.InternalName] = field.Parse(value);
            }
            values["GUID"] = SPSite.IdOf(list.ID + "/" + id);
            string file = list.BaseType == SPBaseType.DocumentLibrary ? (string)values["FileLeafRef"] : id + "_.000";
            values["EncodedAbsUrl"] = list.ParentWeb.Site.Url + Uri.EscapeUriString(list.RootFolder + "/" + file);
        }

        public object this[string name] => values.TryGetValue(Fields[name].InternalName, out object value) ? value : null;

        public SPFieldCollection Fields => ParentList.Fields;

        public SPWeb Web => ParentList.ParentWeb;

        public string Title => (string)this["Title"];
    }

    public class SPFieldCollection : SPCollection<SPField>
    {
        internal SPFieldCollection(IEnumerable<SPField> fields) : base(fields) { }

        public bool ContainsField(string name) => Items.Any(f => f.Named(name));

        public SPField this[string name] => SPSite.Find(Items, f => f.Named(name), name);
    }

    public class SPField
    {
        readonly string title, type;
        public string InternalName { get; }
        public Guid Id => SPSite.IdOf(InternalName);

        internal SPField(string title, string internalName, string type)
        {
            this.title = title;
            InternalName = internalName;
            this.type = type;
        }

        internal SPField(XElement field)
            : this((string)field.Attribute("name"), (string)field.Attribute("internalName") ?? (string)field.Attribute("name"), (string)field.Attribute("type")) { }

        internal bool Named(string name) => title == name || InternalName == name;

        internal object Parse(XElement value)
        {
            switch (type)
            {
                case "DateTime": return (DateTime)value;
                case "Boolean": return (bool)value;
                case "Image": return new ImageFieldValue { ImageUrl = value.Value, Width = (int?)value.Attribute("width") ?? 0, Height = (int?)value.Attribute("height") ?? 0 };
                default: return value.Value;
            }
        }
    }

    public class SPContentTypeCollection : SPCollection<SPContentType>
    {
        internal SPContentTypeCollection(IEnumerable<SPContentType> types) : base(types) { }
    }

    public class SPContentType
    {
        public string Id { get; }
        public string Name { get; }
        public bool Hidden { get; }

        internal SPContentType(XElement type)
        {
            Id = (string)type.Attribute("id");
            Name = (string)type.Attribute("name");
            Hidden = (bool?)type.Attribute("hidden") ?? false;
        }
    }

    public class SPListTemplateCollection : SPCollection<SPListTemplate>
    {
        internal SPListTemplateCollection(IEnumerable<SPListTemplate> templates) : base(templates) { }

        public SPListTemplate this[string name] => SPSite.Find(Items, t => t.Name == name, name);
    }

    public class SPListTemplate
    {
        public string Name { get; }
        public SPListTemplateType Type { get; }
        public SPBaseType BaseType { get; }

        internal SPListTemplate(XElement template)
        {
            Name = (string)template.Attribute("name");
            Type = (SPListTemplateType)(int)template.Attribute("type");
            BaseType = (SPBaseType)Enum.Parse(typeof(SPBaseType), (string)template.Attribute("baseType"));
        }
    }
}

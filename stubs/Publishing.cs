// A plain stand-in for SharePoint's publishing features that src/ calls: the image field's value,
// and the Content Query web part, which runs its query over the site's lists and returns one row
// (WebId, ListId, ID) per item. Audience targeting is SharePoint's own service: this stand-in
// takes FilterByAudience and ShowUntargetedItems and targets nobody.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Publishing.Fields
{
    public class ImageFieldValue
    {
        public string ImageUrl { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class ContentByQueryWebPart : Control
    {
        public enum SortDirection { Default, Asc, Desc }

        public bool UseCache { get; set; }
        public bool UseCopyUtil { get; set; }
        public bool ShowUntargetedItems { get; set; }
        public bool ShowWithSampleData { get; set; }
        public bool FilterByAudience { get; set; }
        public int ItemLimit { get; set; }
        public string WebUrl { get; set; }
        public string ListName { get; set; }
        public string ServerTemplate { get; set; }
        public string SortBy { get; set; }
        public SortDirection SortByDirection { get; set; }
        public string QueryOverride { get; set; }
        public DataTable Data { get; set; } = new DataTable();

        // The items of the lists named ListName (when set) with the template ServerTemplate (when set)
        // in the web at WebUrl and every web below it, that match QueryOverride, sorted by SortBy.
        public override void DataBind()
        {
            Data = new DataTable();
            Data.Columns.Add("WebId");
            Data.Columns.Add("ListId");
            Data.Columns.Add("ID");
            if (string.IsNullOrEmpty(WebUrl)) return;
            XElement where = string.IsNullOrEmpty(QueryOverride) ? null : XElement.Parse(QueryOverride).Elements().First();
            IEnumerable<SPListItem> items = SPContext.Current.Site.Find(WebUrl).AllWebs()
                .SelectMany(w => w.Lists.Items)
                .Where(l => (string.IsNullOrEmpty(ListName) || l.Title == ListName) &&
                            (string.IsNullOrEmpty(ServerTemplate) || ((int)l.BaseTemplate).ToString() == ServerTemplate))
                .SelectMany(l => l.Items)
                .Where(i => where == null || Matches(where, i));
            if (!string.IsNullOrEmpty(SortBy))
                items = SortByDirection == SortDirection.Desc
                    ? items.OrderByDescending(i => i[SortBy], Comparer<object>.Default)
                    : items.OrderBy(i => i[SortBy], Comparer<object>.Default);
            foreach (SPListItem item in items.Take(ItemLimit))
                Data.Rows.Add(item.Web.ID, item.ParentList.ID, item["ID"]);
        }

        // The CAML that BriteLix writes: <And> of two conditions, and <Leq>, <Geq>, <Eq>, <BeginsWith>
        // of a field against a DateTime, bool or Text value. An item without the value doesn't match.
        static bool Matches(XElement condition, SPListItem item)
        {
            List<XElement> parts = condition.Elements().ToList();
            if (condition.Name == "And") return Matches(parts[0], item) && Matches(parts[1], item);
            string field = (string)condition.Element("FieldRef").Attribute("Name");
            object value = item.Fields.ContainsField(field) ? item[field] : null;
            if (value == null) return false;
            XElement wanted = condition.Element("Value");
            int order;
            switch ((string)wanted.Attribute("Type"))
            {
                case "DateTime": order = ((DateTime)value).CompareTo(DateTime.Parse(wanted.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)); break;
                case "bool": order = ((bool)value).CompareTo(wanted.Value == "1"); break;
                default: order = string.CompareOrdinal(value.ToString(), wanted.Value); break;
            }
            switch (condition.Name.LocalName)
            {
                case "Leq": return order <= 0;
                case "Geq": return order >= 0;
                case "Eq": return order == 0;
                case "BeginsWith": return value.ToString().StartsWith(wanted.Value, StringComparison.Ordinal);
                default: throw new NotSupportedException(condition.Name.LocalName);
            }
        }
    }
}

/*
 * Renders a SharePoint web part that shows list items as a client-side scrolling ticker. The
 * constructor hooks PreRender, where the handler creates a hidden ContentByQueryWebPart child.
 * Adding that child to the control tree runs mContent_Init, which sets the list, template, sort
 * field and CAML filter from the personalizable properties, and then DataBind fills its Data
 * table. Render turns each row into an HTML fragment through GetRowHtmlTitle and emits a startup
 * script that feeds the fragments to a pausescroller object bound to divControl. Init sets the
 * shared flags (bError, bTrial, bTrialExpired, isDocLib and the resolved field names), and Render
 * and GetQuery read them later.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Fields;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.Specialized;
using System.Drawing;
using System.Collections.Generic;

namespace Lorlevo.SPS2010.WebParts.BriteLix
{

    /// <summary>
    /// Hidden from the toolbox; it is added through the web part gallery and configured through the
    /// tool parts returned by GetToolParts.
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class BriteLix : Microsoft.SharePoint.WebPartPages.WebPart
    {
        

        #region HTML strings

        /// <summary>
        /// Format slots: {0} title, {1} date text, {2} description, {3} item link, {4} image
        /// markup, which goes before the description in the same span. GetRowHtmlTitle fills every
        /// slot with text already escaped for a single-quoted script string.
        /// </summary>
        const string TickerString = "<br/><span class=\"ws_date\">{1}</span><br/>" +
                                     "<span class=\"ws_title\"><a href=\"{3}\">{0}</a></span><br/>" +
                                     "<span class=\"ws_description\">{4}{2}</span><br/>";

        /// <summary>
        /// Slots: {0} image source, {1} width and height attributes, each with its own surrounding
        /// spaces, {2} the same item link as the title.
        /// </summary>
        const string ImageString = "<span class=\"ws_image_span\"><a href=\"{2}\"><img src=\"{0}\" class=\"ws_image\" {1}/></a></span>";



        #endregion

        #region Private fields

        /// <summary>
        /// Copied into mContent.FilterByAudience during mContent_Init.
        /// </summary>
        private bool mFilterByAudience = false;

        /// <summary>
        /// A new instance is created on every PreRender. Render reads its Data table, so Render
        /// depends on the PreRender handler having run.
        /// </summary>
        private ContentByQueryWebPart mContent;

        /// <summary>
        /// The container the client scroller writes into. The script looks it up by UniqueID with
        /// '$' replaced by '_'.
        /// </summary>
        private HtmlGenericControl divControl;

        #region Properties


        /// <summary>
        /// With SiteCollection, the non-simple query runs from the root web; any other value uses
        /// the current web. The value is also passed to Util.GetData.
        /// </summary>
        [WebBrowsable(true), Personalizable(true), Category("Ticker Settings"), Description("Search Scope"), WebDisplayName("Search Scope")]
        public wsrSearchScope SearchScope
        {
            set { mSearchScope = value; }
            get { return mSearchScope; }
        }


        /// <summary>
        /// Applied only when GroupBy names a sort field. Otherwise mContent keeps its own sort.
        /// </summary>
        [WebBrowsable(true), Personalizable(true), Category("Ticker Settings"), Description("Sort Direction"), WebDisplayName("Sort Direction"), DefaultValue(ContentByQueryWebPart.SortDirection.Default)]
        public ContentByQueryWebPart.SortDirection SortDir
        {
            set { mSortDir = value; }
            get { return mSortDir; }
        }

        private ContentByQueryWebPart.SortDirection mSortDir = ContentByQueryWebPart.SortDirection.Default;

        /// <summary>
        /// In non-simple mode, GetQuery turns this into a Leq filter, so only items whose start
        /// date is at or before the current time are shown. Like the other string setters, it calls
        /// Trim, so assigning null throws NullReferenceException.
        /// </summary>
        [WebBrowsable(true), Personalizable(true), Category("Ticker Limit Fields"), Description("Display Start Field (Type: Date and Time)"), WebDisplayName("Display Start Field")]
        public string StartShowDateField
        {
            set { mColumnStartShowDateName = value.Trim(); }
            get { return mColumnStartShowDateName; }
        }

        /// <summary>
        /// In non-simple mode, adds a Geq filter so only items whose end date is at or after the
        /// current time are shown.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Limit Fields"), Description("Display End Field (Type: Date and Time)"), WebDisplayName("Display End Field")]
        public string EndShowDateField
        {
            set { mColumnEndShowDateName = value.Trim(); }
            get { return mColumnEndShowDateName; }
        }

        /// <summary>
        /// In non-simple mode, adds an Eq filter on a Yes/No field equal to 1. An empty value adds
        /// no filter.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Limit Fields"), Description("The field defines which records display in the Ticker (Type: Yes/No). Stay it empty to show all records"), WebDisplayName("Display in the Ticker Field")]
        public string ShowInTickerField
        {
            set { mShowInTickerField = value.Trim(); }
            get { return mShowInTickerField; }
        }

        /// <summary>
        /// Defaults to simple mode. Simple mode uses only ListName, ignores the filter fields and
        /// the list type, and adds an "All Items" link in CreateChildControls.
        /// </summary>
        private bool mSimple = true;
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Settings"), Description("Simple Mode"), WebDisplayName("Simple Mode")]
        public bool SimpleMode
        {
            set { mSimple = value; }
            get { return mSimple; }
        }

        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Settings"), Description("Filter By Audience"), WebDisplayName("Filter By Audience")]
        public bool FilterByAudience
        {
            set { mFilterByAudience = value; }
            get { return mFilterByAudience; }
        }

        /// <summary>
        /// The column GetRowHtmlTitle formats as a short date at the start of each entry. It is
        /// also one of the column names passed to Util.GetData.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared),
        Category("Ticker Display Fields"),
        Description("Event Start Field (Type: Date and Time)"),
        WebDisplayName("Event Start Field")]
        public string DateField
        {
            set { mColumnDateName = value.Trim(); }
            get { return mColumnDateName; }
        }

        /// <summary>
        /// When set and parseable, its short date is appended after a hyphen. A start of A and an
        /// end of B give "A-B". A missing start gives "-B".
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Display Fields"), Description("Event End Field (Type: Date and Time)"), WebDisplayName("Event End Field")]
        public string EndDateField
        {
            set { mColumnEndDateName = value.Trim(); }
            get { return mColumnEndDateName; }
        }

        /// <summary>
        /// Read without HTML encoding so its markup survives. It is shortened to DescrCount
        /// characters by CutDescription.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared),
        Category("Ticker Display Fields"),
        Description("Description Field"),
        WebDisplayName("Description Field")]
        public string DescriptionField
        {
            set { mColumnDescriptionName = value.Trim(); }
            get { return mColumnDescriptionName; }
        }

        /// <summary>
        /// Defaults to "Title". A missing column leaves the title empty instead of failing.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Display Fields"), Description("Title Field"), WebDisplayName("Title Field")]
        public string TitleField
        {
            set { mColumnTitleName = value.Trim(); }
            get { return mColumnTitleName; }
        }

        /// <summary>
        /// A cell may hold either a plain image URL or "url|width|height". Only the piped form
        /// supplies per-item sizes.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Display Fields"), Description("Image Field"), WebDisplayName("Image Field")]
        public string ImageField
        {
            set { mImageColumn = value.Trim(); }
            get { return mImageColumn; }
        }

        /// <summary>
        /// Pixel fallback, used when an item supplies no usable height. It is written unquoted with
        /// a "px" suffix.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Display Fields"), Description("Image Height"), WebDisplayName("Image Height")]
        public string ImageHeight
        {
            set { mImageHeight = value.Trim(); }
            get { return mImageHeight; }
        }

        /// <summary>
        /// Pixel fallback for width, with the same rules as ImageHeight.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Display Fields"), Description("Image Height"), WebDisplayName("Image Height")]
        public string ImageWidth
        {
            set { mImageWidth = value.Trim(); }
            get { return mImageWidth; }
        }

        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared),
        Category("Ticker Settings"),
        Description("Url of the details page. Stay it empty in case single list show"),
        WebDisplayName("Details Page Url")]
        public string DetailsUrl
        {
            set { mDetailsUrl = value.Trim(); }
            get { return mDetailsUrl; }
        }

        private string mDetailsUrl = string.Empty;

        /// <summary>
        /// Upper bound on description length, counted after the quote and backslash escaping done
        /// in GetRowHtmlTitle.
        /// </summary>
        private int mDescrCount = 1000;
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Display Fields"), Description("Display first X characters of Description"), WebDisplayName("Description Characters Count")]
        public int DescrCount
        {
            set { mDescrCount = value; }
            get { return mDescrCount; }
        }

        /// <summary>
        /// Used by mContent_Init for the list and template, by GetInnerName as the first place to
        /// look up fields, and by CreateChildControls for the "All Items" link.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Settings"), Description("List Name"), WebDisplayName("List Name")]
        public string ListName
        {
            set { mListName = value.Trim(); }
            get { return mListName; }
        }

        private string mContentTypeID = "";
        /// <summary>
        /// Filtered with BeginsWith, so content types whose IDs start with this value also match,
        /// which in SharePoint includes child content types. The value is XML-escaped before it
        /// goes into the CAML.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Settings"), Description("Content type ID (GUID)"), WebDisplayName("Content Type Id")]
        public string ContentTypeId
        {
            set { mContentTypeID = value.Trim(); }
            get { return mContentTypeID; }
        }

        private string mShowInTickerField = "";
        /// <summary>
        /// Created with the field so the constructor can hide it. mContent_Init shows it with a
        /// message whenever configuration lookup fails.
        /// </summary>
        private Label errLabel = new Label();

        /// <summary>
        /// Despite its name, this sets the sort field. It is resolved to an internal name by
        /// GetInnerName, and an unknown name stops mContent_Init with an error.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Settings"), Description("Sort items by this field"), WebDisplayName("Order By")]
        public string GroupBy
        {
            set { mGroupBy = value.Trim(); }
            get { return mGroupBy; }
        }

        /// <summary>
        /// A list template name looked up in the current web's ListTemplates during non-simple
        /// Init. It sets ServerTemplate and isDocLib.
        /// </summary>
        [WebBrowsable(true), Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared), Category("Ticker Settings"), Description("List Type Name"), WebDisplayName("List Type")]
        public string ListTypeName
        {
            set { mListTypeName = value.Trim(); }
            get { return mListTypeName; }
        }

        #endregion

        private string mColumnDateName = "";

        /// <summary>
        /// The m* names are display names entered by the user. The inner* and id* pairs hold their
        /// internal names and field IDs, filled by GetInnerName in non-simple Init and read by
        /// GetQuery.
        /// </summary>
        private string mColumnStartShowDateName = "";
        private string mColumnEndShowDateName = "";
        private string innerEndShowDateName = "";
        private string innerStartShowDateName = "";
        private string innerShowInTickerField = "";
        private string idEndShowDateName = "";
        private string idStartShowDateName = "";
        private string idShowInTickerField = "";

        private string mColumnEndDateName = "";
        private string mColumnTitleName = "Title";
        private string mColumnDescriptionName = "";
        private string mListName = "";
        private string mListTypeName = "";
        private string mGroupBy = "";
        private string mImageColumn = "";
        private string mImageWidth = "";
        private string mImageHeight = "";
        private wsrSearchScope mSearchScope = wsrSearchScope.Site;

        /// <summary>
        /// When true, each row's linkurl is used as is. Otherwise GetRowHtmlTitle rewrites it to
        /// the list's DispForm.aspx.
        /// </summary>
        private bool isDocLib = false;

        #endregion
        /// <summary>
        /// Creates the ticker container and hooks PreRender. The query child is therefore built
        /// late in the page cycle, after personalized property values have been applied.
        /// </summary>
        public BriteLix()
        {
            this.PreRender += new EventHandler(ListTicker_PreRender);
            divControl = new HtmlGenericControl();
            divControl.TagName = "DIV";
            divControl.ID = "div";
            // The class that the registered stylesheet targets.
            divControl.Attributes.Add("class", "websioscroller");
            errLabel.Visible = false;
        }
        /// <summary>
        /// Server path for the stylesheet and script registered in the PreRender handler.
        /// </summary>
        string _resPath = "/_wpresources/BriteLix/1.0.0.0__b53260305f33423e/";

        #region TRIAL
        /// <summary>
        /// Sets bTrial and bTrialExpired and caches them in ViewState, so the file check runs once
        /// and later calls in the same page cycle or on postbacks reuse the result. It is called
        /// from both mContent_Init and Render.
        /// </summary>
        private void CheckLicense()
        {
            if (ViewState["TRIAL"] == null)
            {
                try
                {
                    // A file under the Common Program Files SharePoint template images folder. Its
                    // existence, length and creation time decide the state.
                    string filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + @"\Microsoft Shared\Web Server Extensions\14\template\images\edwlta.jpg";
                    // File missing: trial mode, already expired.
                    if (!File.Exists(filePath))
                    {
                        bTrialExpired = true;
                        bTrial = true;
                    }
                    else
                    {
                        FileInfo fi = new FileInfo(filePath);
                        // Exactly 3 bytes: full mode. Any other length: trial mode, with expiry
                        // counted from the creation time.
                        if (fi.Length == 3)
                        {
                            bTrial = false;
                            bTrialExpired = false;
                        }
                        else
                        {
                            bTrial = true;
                            // Expired once 30 days from creation are before today. A file created
                            // 10 days ago is still valid; one created 31 days ago has expired.
                            bTrialExpired = (fi.CreationTime.AddDays(30) < DateTime.Today);
                        }
                    }
                }
                catch { bTrial = true; bTrialExpired = false; }

                // Both keys are written together. The else branch tests only TRIAL and casts both,
                // so they must stay paired.
                ViewState["TRIALEXPIRED"] = bTrialExpired;
                ViewState["TRIAL"] = bTrial;
            }
            else
            {
                bTrial = (bool)ViewState["TRIAL"];
                bTrialExpired = (bool)ViewState["TRIALEXPIRED"];
            }
        }

        #endregion
        /// <summary>
        /// The custom ticker tool part comes first, then the standard web part tool part. Array
        /// order is the order the tool pane shows them.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = new ToolPart[2];
            WebPartToolPart wptp = new WebPartToolPart();
            ListTickerToolPart listTicker = new ListTickerToolPart();

            toolparts[0] = listTicker;
            toolparts[1] = wptp;

            return toolparts;
        }


        /// <summary>
        /// Builds the body of a CAML Where from the non-simple filters. It reads the inner names
        /// and IDs, so it must run after GetInnerName has filled them in mContent_Init. It returns
        /// "" when no filter applies, and the caller then leaves QueryOverride unset.
        /// </summary>
        private string GetQuery()
        {

            // The current server time in ISO 8601, the form CAML DateTime values expect. It is
            // shared by both date filters.
            string strDate = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTime.Now);
            StringCollection stItems = new StringCollection();

            if (mColumnStartShowDateName != "")
            {
                stItems.Add("<Leq><FieldRef Name='" + innerStartShowDateName + "' ID='" + idStartShowDateName + "' /><Value Type='DateTime'>" + strDate + "</Value></Leq>");
            }
            if (mColumnEndShowDateName != "")
            {
                stItems.Add("<Geq><FieldRef Name='" + innerEndShowDateName + "' ID='" + idEndShowDateName + "' /><Value Type='DateTime'>" + strDate + "</Value></Geq>");
            }
            if (mShowInTickerField != "")
            {
                stItems.Add("<Eq><FieldRef Name='" + innerShowInTickerField + "' ID='" + idShowInTickerField + "' /><Value Type='bool'>1</Value></Eq>");
            }


            // The only user value here that is XML-escaped. The field clauses use resolved
            // internal names and IDs instead.
            if (mContentTypeID != "") stItems.Add("<BeginsWith><FieldRef Name='ContentTypeId'/><Value Type='Text'>" + System.Security.SecurityElement.Escape(mContentTypeID) + "</Value></BeginsWith>");

            if (stItems.Count == 0) return "";

            // A single clause needs no And wrapper.
            if (stItems.Count == 1) return stItems[0];

            string sRes = stItems[0];
            // CAML And takes exactly two children, so clauses nest to the left. For clauses a, b,
            // c the result is <And><And>ab</And>c</And>.
            for (int i = 1; i < stItems.Count; i++)
            {
                sRes = "<And>" + sRes + stItems[i] + "</And>";
            }
            return sRes;
        }

        /// <summary>
        /// Creates and runs the query child. The Init handler must be attached before Controls.Add,
        /// because adding a control to a page already past Init raises its Init at once, and that
        /// is when mContent_Init configures it. DataBind then fills mContent.Data.
        /// </summary>
        private void ListTicker_PreRender(object sender, EventArgs e)
        {
            mContent = new ContentByQueryWebPart();
            mContent.Init += new EventHandler(mContent_Init);
            Controls.Add(mContent);
            mContent.DataBind();

            // The fixed key means the stylesheet link is emitted once per page, even with several
            // instances of the part.
            if (!Page.ClientScript.IsClientScriptBlockRegistered("TickerCssKey"))
            {
                string cssLink = "<link rel='stylesheet' type='text/css'\r\n                    href=\"" + _resPath + "LorlevoListTicker.css\"/>";
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "TickerCssKey", cssLink);
            }

            if (!Page.ClientScript.IsClientScriptBlockRegistered("ListTickerJS"))
            {
                Page.ClientScript.RegisterClientScriptInclude(GetType(), "ListTickerJS", _resPath + "LorlevoListTicker.js");
            }

            // Post-processing is skipped for an empty result. The column list is the set
            // GetRowHtmlTitle later reads from each row.
            if (mContent.Data.Rows.Count > 0)
            {
                string[] colNames = new string[] { mColumnTitleName, 
            mColumnDescriptionName, 
            mColumnDateName, "ID", "linkurl", 
            mColumnEndDateName, mImageColumn };

                mContent.Data = Util.GetData(SPContext.Current.Site, mContent.Data, colNames, mSearchScope, mImageColumn);
            }
        }


        /// <summary>
        /// Resolves a field's display name to its internal name and sets fieldID to the field's
        /// GUID text. It tries the ListName list first, then the site columns of the current web
        /// and each parent web up to the root. It returns "" with fieldID "" when sName is empty or
        /// no match is found.
        /// </summary>
        private string GetInnerName(string sName, ref string fieldID)
        {
            fieldID = "";
            if (sName == "") return "";
            string sInnerName = "";
            string sID = "";
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWeb web = SPContext.Current.Web;
                if (ListName != "")
                {
                    // A missing list or field throws here. The exception is ignored so the
                    // web-level search below still runs.
                    try
                    {
                        SPList list = web.Lists[ListName];
                        SPField fld = list.Fields[sName];
                        sInnerName = fld.InternalName;
                        sID = fld.Id.ToString();
                    }
                    catch { }
                }

                if (sInnerName == "")
                {
                    SPWeb w = web;
                    while (w != null)
                    {
                        // ContainsField is checked first because the Fields indexer throws on an
                        // unknown name.
                        if (w.Fields.ContainsField(sName))
                        {
                            SPField fld = w.Fields[sName];
                            sInnerName = fld.InternalName;
                            sID = fld.Id.ToString();
                            break;
                        }//if
                        w = w.ParentWeb;
                    }
                }
            });
            fieldID = sID;
            return sInnerName;
        }

        /// <summary>
        /// Configures mContent before it binds. It is hidden because its own markup is never shown;
        /// only its Data feeds the script. An expired trial returns before any configuration is
        /// done. Each configuration error sets bError and the label text, and Render then emits no
        /// ticker script.
        /// </summary>
        private void mContent_Init(object sender, EventArgs e)
        {
            mContent.Visible = false;
            errLabel.Visible = false;
            CheckLicense();
            if (bTrialExpired) return;
            SPWeb currentWeb = SPContext.Current.Web;
            mContent.EnableViewState = false;
            mContent.UseCache = true;
            // Caps the query at 1000 items, which is also the most entries the ticker can show.
            mContent.ItemLimit = 1000;
            mContent.UseCopyUtil = false;
            mContent.ShowUntargetedItems = false;
            mContent.ShowWithSampleData = false;

            if (mGroupBy != "")
            {
                string fldID = "";
                // On success, fldID is filled but not used here; only the internal name matters
                // for SortBy.
                string innerName = GetInnerName(mGroupBy, ref fldID);
                if (innerName == "")
                {
                    errLabel.Visible = true;
                    errLabel.Text = "Field '" + mGroupBy + "' is not found!. Check Property 'Sort By Field'";
                    bError = true;
                    return;
                }

                mContent.SortBy = innerName;

                mContent.SortByDirection = SortDir;
            }

            mContent.FilterByAudience = mFilterByAudience;

            SPList list;
            try
            {
                // An empty ListName skips the list lookup, so the query is not tied to one list
                // and only the web URL is set.
                if (ListName != string.Empty)
                {
                    // The Lists indexer throws for an unknown title, which leads to the catch
                    // below.
                    list = currentWeb.Lists[ListName];

                    isDocLib = (list.BaseType == SPBaseType.DocumentLibrary);

                    // The query matches lists by template number, given as the numeric value of
                    // the list's base template in string form.
                    mContent.ServerTemplate = Convert.ToInt32(list.BaseTemplate).ToString();

                    mContent.ListName = ListName;
                }
                mContent.WebUrl = currentWeb.ServerRelativeUrl;
            }
            catch
            {
                errLabel.Visible = true;
                errLabel.Text = "List is not found. Check Property 'List Name'.";
                bError = true;
                return;
            }

            // Simple mode repeats the list setup and adds no filters. The other branch resolves
            // the three filter fields in order and stops at the first one that cannot be found.
            if (mSimple)
            {
                try
                {
                    if (ListName != string.Empty)
                    {
                        list = currentWeb.Lists[ListName];

                        isDocLib = (list.BaseType == SPBaseType.DocumentLibrary);

                        mContent.ServerTemplate = Convert.ToInt32(list.BaseTemplate).ToString();

                        mContent.ListName = ListName;
                    }

                    mContent.WebUrl = currentWeb.ServerRelativeUrl;
                }
                catch
                {
                    errLabel.Visible = true;
                    errLabel.Text = "List is not found. Check Property 'List Name'.";
                    bError = true;
                }
            }
            else
            {
                // Each step runs only if the field before it resolved, so the error label names
                // the first unresolved field.
                innerStartShowDateName = GetInnerName(mColumnStartShowDateName, ref idStartShowDateName);
                if (mColumnStartShowDateName != "" && innerStartShowDateName == "")
                {
                    errLabel.Visible = true;
                    errLabel.Text = "Field '" + mColumnStartShowDateName + "' is not found!. Check Property 'Display Start Field'";
                    bError = true;
                }
                else
                {
                    innerEndShowDateName = GetInnerName(mColumnEndShowDateName, ref idEndShowDateName);
                    if (mColumnEndShowDateName != "" && innerEndShowDateName == "")
                    {
                        errLabel.Visible = true;
                        errLabel.Text = "Field '" + mColumnEndShowDateName + "' is not found!. Check Property 'Display End Field'";
                        bError = true;
                    }
                    else
                    {
                        innerShowInTickerField = GetInnerName(mShowInTickerField, ref idShowInTickerField);
                        if (mShowInTickerField != "" && innerShowInTickerField == "")
                        {
                            errLabel.Visible = true;
                            errLabel.Text = "Field '" + mShowInTickerField + "' is not found!. Check Property 'Display in the Ticker Field'";
                            bError = true;
                        }
                        else
                        {
                            try
                            {
                                // Replaces the ServerTemplate set from ListName with the number of
                                // the named list template. An unknown name makes the ListTemplates
                                // indexer throw, and Init stops.
                                mContent.ServerTemplate = Convert.ToInt32(currentWeb.ListTemplates[ListTypeName].Type).ToString();
                                isDocLib = (currentWeb.ListTemplates[ListTypeName].BaseType == SPBaseType.DocumentLibrary);
                            }
                            catch
                            {
                                errLabel.Visible = true;
                                errLabel.Text = "List Type is not found. Check Property 'List Type'.";
                                bError = true;
                                return;
                            }
                            // Outside SiteCollection scope, the query is rooted at the current web
                            // and narrowed to mListName when one is given.
                            if (mSearchScope != wsrSearchScope.SiteCollection)
                            {
                                mContent.WebUrl = SPContext.Current.Web.ServerRelativeUrl;
                                if (mListName != "") mContent.ListName = mListName;
                            }
                            else
                            {
                                // Site collection scope roots the query at the root web of the
                                // current site collection.
                                mContent.WebUrl = SPContext.Current.Site.RootWeb.ServerRelativeUrl;
                            }
                            string s = GetQuery();
                            // GetQuery returns only the condition, so it is wrapped in Where here.
                            if (s != "") mContent.QueryOverride = "<Where>" + s + "</Where>";
                        }
                    }
                }
            }
        }





        /// <summary>
        /// base.OnPreRender raises PreRender first, so the query child is built before the height
        /// is set. With no web part Height, the scroller gets a fixed 150px. Otherwise the inline
        /// height is removed and the part's own height applies.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (Height == "")
                divControl.Style.Add(HtmlTextWriterStyle.Height, "150px");
            else
                divControl.Style.Remove(HtmlTextWriterStyle.Height);
        }
        /// <summary>
        /// base.Render writes the child controls: the error label, the scroller div, the separator
        /// table and any "All Items" link. The ticker content itself is delivered only through the
        /// startup script built here.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            CheckLicense();
            base.Render(writer);

            string sScripts = "";
            // An expired trial shows only the two fixed messages, whatever the query returned.
            if (bTrialExpired)
            {
                sScripts += @"<script type='text/javascript'> 
                  var pauseContent = new Array(); ";
                sScripts += "pauseContent[0] = 'Trial version expired.';";
                sScripts += "pauseContent[1] = 'To purchase Lorlevo List Ticker and Aggregator please visit our site: http://www.vendor.example';";
                sScripts += "new pausescroller(pauseContent, document.getElementById('" + divControl.UniqueID.Replace('$', '_') + "'), 3000);";
                sScripts += "</script>";

            }
            else
            {
                // After a configuration error, no script is registered. The visible error label is
                // the only output.
                if (bError) return;
                // With no rows, sScripts stays empty and an empty startup script is registered.
                if (mContent.Data.Rows.Count > 0)
                {
                    sScripts += @"<script type='text/javascript'> 
                  var pauseContent = new Array(); ";
                    int iIndx = 0;
                    for (int i = 0; i < mContent.Data.Rows.Count; i++)
                    {
                        sScripts += "pauseContent[" + i.ToString() + "] = '" + GetRowHtmlTitle(mContent.Data.Rows[i]) + "';";
                        iIndx = i;
                    }
                    // A single row is written again at index 1, so the array always holds at least
                    // two entries.
                    if (mContent.Data.Rows.Count == 1)
                    {
                        sScripts += "pauseContent[1] = '" + GetRowHtmlTitle(mContent.Data.Rows[0]) + "';";
                        iIndx++;
                    }
                    // The trial notice goes one past the last entry. Three rows fill 0 to 2, so
                    // the notice lands at 3. One row fills 0 and 1, so it lands at 2.
                    if (bTrial)
                    {
                        iIndx++;
                        sScripts += "pauseContent[" + iIndx.ToString() + "] = 'Lorlevo List Ticker and Aggregator - Trial Version';";
                    }

                    // The element ID is derived the same way as in the expired branch, so both
                    // paths target the div added in CreateChildControls.
                    sScripts += "new pausescroller(pauseContent, document.getElementById('" + divControl.UniqueID.Replace('$', '_') + "'), 3000);";
                    sScripts += "</script>";
                }
            }
            Page.ClientScript.RegisterStartupScript(GetType(), "ListTickerScript", sScripts);
        }



        /// <summary>
        /// Adds children in display order: the hidden error label, the scroller div, then a
        /// full-width table. Its first row holds a separator cell with a blank image, and its
        /// second row holds a hidden cell. In simple mode, an "All Items" link follows.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            errLabel.ForeColor = Color.Red;
            errLabel.Font.Bold = true;
            errLabel.Visible = false;
            Controls.Add(errLabel);
            Controls.Add(divControl);

            Table tbl = new Table();
            tbl.CellPadding = 0;
            tbl.CellSpacing = 0;

            tbl.Width = Unit.Percentage(100);
            Controls.Add(tbl);
            TableRow tr = new TableRow();
            tbl.Rows.Add(tr);
            TableCell tc = new TableCell();
            tr.Cells.Add(tc);
            System.Web.UI.WebControls.Image img = new System.Web.UI.WebControls.Image();
            img.ImageUrl = "/_layouts/images/blank.gif";
            tc.CssClass = "ms-partline";
            tc.Controls.Add(img);

            tr = new TableRow();
            tbl.Rows.Add(tr);
            tc = new TableCell();
            // This cell is hidden with display:none, so its text never appears.
            tc.Style.Add(HtmlTextWriterStyle.Display, "none");
            tr.Cells.Add(tc);
            tc.Text = "<H1>Lorlevo</H1>";

            if (mSimple)
            {
                // A missing or empty list name makes the lookup throw. The exception is ignored,
                // so the part renders without the link.
                try
                {
                    HyperLink hl = new HyperLink();
                    hl.CssClass = "ms-addnew";
                    hl.Text = "All Items";
                    hl.NavigateUrl = SPContext.Current.Web.Lists[mListName].DefaultViewUrl;
                    Controls.Add(hl);
                }
                catch { }
            }
        }


        /// <summary>
        /// Shortens text longer than mDescrCount to the last space inside the limit. If there is no
        /// space, it cuts at mDescrCount-3. GetValidHtml then closes any tags the cut left open,
        /// and "..." is appended. For a limit of 10, "Hello big world" becomes "Hello big...". Text
        /// at or under the limit is returned unchanged.
        /// </summary>
        private string CutDescription(string orgStr)
        {
            if (orgStr.Length > mDescrCount)
            {
                string resStr = orgStr.Substring(0, mDescrCount);
                int spacePos = resStr.LastIndexOf(" ");
                if (spacePos > -1) resStr = resStr.Substring(0, spacePos);
                else resStr = resStr.Substring(0, mDescrCount - 3);
                resStr = GetValidHtml(resStr);
                resStr += "...";


                return resStr;
            }
            else
                return orgStr;
        }

        /// <summary>
        /// Builds one ticker entry. The result is placed inside a single-quoted script string in
        /// Render, which is why every piece is escaped for that context. Missing or unparsable
        /// date, title and description values leave their part empty instead of failing.
        /// </summary>
        private string GetRowHtmlTitle(DataRow row)
        {
            string itemId = row["ID"].ToString();
            string linkUrl = row["linkurl"].ToString();
            // Outside document libraries, the text after the last '/' is replaced by a display
            // form link with a Source back to the current page. For linkurl "/x/Lists/L/item" and
            // ID 5, the result starts "/x/Lists/L/DispForm.aspx?ID=5&Source=". With no '/', pos is
            // -1 and only the DispForm part remains.
            if (!isDocLib)
            {
                int pos = linkUrl.LastIndexOf("/");
                linkUrl = linkUrl.Substring(0, pos + 1) + "DispForm.aspx?ID=" + itemId + "&Source=" + Uri.EscapeDataString(this.Page.Request.Url.AbsolutePath);
            }
            linkUrl = EncodeForTicker(linkUrl);

            string strDate = "";
            if (mColumnDateName != "")
            {
                string checkDateStr = "";
                try
                {
                    checkDateStr = row[mColumnDateName].ToString();
                }
                catch { }
                if (checkDateStr != "")
                {
                    try
                    {
                        // Parsed with the server's culture and shown as a short date. A value that
                        // fails to parse leaves strDate empty.
                        strDate = Convert.ToDateTime(checkDateStr).ToShortDateString();
                    }
                    catch
                    { strDate = ""; }
                }
            }

            if (mColumnEndDateName != "")
            {
                string checkDateStr = "";
                try
                {
                    checkDateStr = row[mColumnEndDateName].ToString();
                }
                catch { }
                if (checkDateStr != "")
                {
                    try
                    {
                        // A failed parse here clears the whole string, including a start date
                        // already formatted.
                        strDate += "-" + Convert.ToDateTime(checkDateStr).ToShortDateString();
                    }
                    catch
                    { strDate = ""; }
                }
            }

            string title = "";
            try
            {
                // Line breaks are removed before encoding because a raw newline would end the
                // script string.
                title = EncodeForTicker(row[mColumnTitleName].ToString().Replace("\r\n", ""));
            }
            catch
            { }
            string descr = "";
            try
            {
                // Not HTML-encoded, so the item's markup is kept. Backslashes are doubled before
                // quotes are escaped, so the added escapes are not doubled again. "</" becomes
                // "<\/" after cutting, so no closing tag, including a closing script tag, ends the
                // script block in the browser.
                descr = CutDescription(row[mColumnDescriptionName].ToString().Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r\n", "")).Replace("</", "<\\/");
            }
            catch
            { }
            string imgCode = "";
            if (ImageField != "")
            {
                imgCode = row[mImageColumn].ToString();
                if (imgCode != "")
                {
                    string width = "";
                    string height = "";
                    // Piped form: arr[0] is the URL, arr[1] the width and arr[2] the height. A
                    // value of "" or "0" means no per-item size, and the property fallback is
                    // used. For "a.png|120|0" with ImageHeight 80, the result is width="120" and
                    // height=80px.
                    if (imgCode.Contains("|"))
                    {
                        string[] arr = imgCode.Split('|');
                        if (arr[1] != "" && arr[1] != "0")
                        {
                            width = " width=\"" + EncodeForTicker(arr[1]) + "\" ";
                        }
                        if (arr[2] != "" && arr[2] != "0")
                        {
                            height = " height=\"" + EncodeForTicker(arr[2]) + "\" ";
                        }
                        // Fallbacks apply only to the dimension the item left unset.
                        if (height == "" && mImageHeight != "") height = " height=" + mImageHeight + "px ";
                        if (width == "" && mImageWidth != "") width = " width=" + mImageWidth + "px ";

                        imgCode = string.Format(ImageString, EncodeForTicker(arr[0]), (width + height), linkUrl);
                    }
                    else
                    {
                        // Plain URL form: only the property sizes can apply.
                        if (mImageHeight != "") height = " height=" + mImageHeight + "px ";
                        if (mImageWidth != "") width = " width=" + mImageWidth + "px ";

                        imgCode = string.Format(ImageString, EncodeForTicker(imgCode), (width + height), linkUrl);

                    }
                }
            }
            return string.Format(TickerString, title, strDate, descr, linkUrl, imgCode);



        }

        /// <summary>
        /// HTML-encodes the value, then makes it safe inside a single-quoted script string.
        /// Backslashes are doubled first, so the backslashes added before quotes are not doubled
        /// again.
        /// </summary>
        private static string EncodeForTicker(string value)
        {
            return SPHttpUtility.HtmlEncode(value).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Closes tags left open in a truncated HTML fragment. It alternates ProcessStartTags and
        /// ProcessEndTags; the stack holds one closing tag per open tag, and each closing tag found
        /// pops one. A malformed tag makes the string be cut at that tag. Leftover closers are
        /// appended innermost first, so "&lt;b&gt;bold &lt;i&gt;it" becomes "&lt;b&gt;bold
        /// &lt;i&gt;it&lt;/i&gt;&lt;/b&gt;".
        /// </summary>
        public string GetValidHtml(string strHtml)
        {
            //индекс символа в строке strHtml, с которого идет
            //начало открывающего тэга
            int startIndx = 0;
            bool isValid = true;
            System.Collections.Generic.Stack<string> stackTags = new Stack<string>();
            //основной цикл метода обработки
            while (startIndx > -1)
            {
                // After this call, startIndx is either the start of a closing tag or the position
                // just past the last opening tag. -1 means nothing is left to scan.
                startIndx = ProcessStartTags(startIndx, ref strHtml, ref stackTags, ref isValid);
                if (startIndx == -1) break;
                if (isValid)
                {
                    startIndx = ProcessEndTags(startIndx, ref strHtml, ref stackTags, ref isValid);

                    if (!isValid)
                    {
                        // ProcessEndTags found a closing tag with no '>'. Everything from that tag
                        // onward is dropped.
                        strHtml = strHtml.Substring(0, startIndx);
                        //попадаем в ситуацию, когда нужно добавить
                        //закрывающий тег
                        break;
                    }
                } else {
                    // An opening tag with no '>' was found. It is dropped together with the rest
                    // of the string.
                    strHtml = strHtml.Substring(0, startIndx);
                    //попадаем в ситуацию, когда нужно добавить
                    //закрывающий тег
                    break;
                }
            }

            //Добавляем все, что наработали
            while (stackTags.Count > 0)
            {
                // Stack order puts the most recently opened tag first, which gives correct
                // nesting.
                strHtml += stackTags.Pop();
            }
            return strHtml;
        }


        /// <summary>
        /// Обработка открывающих тегов, возникающих в диапазоне [startIndx, ...]
        /// </summary>
        /// <param name="startIndx">Позиция, в которой стоит искать</param>
        /// <param name="strHtml">Строка для поиска (ссылкой, необходимо, так 
        /// как возможно добавление тегов в конец</param>
        /// <param name="stackTags">Стак тегов (ссылкой, необходимо как 
        /// возможно добавление нового тега в его конец)</param>
        /// <param name="allTagsValid">Если все символы в интересующей нас области валидны</param>
        /// <returns>Новый startIndx, с которого можно продолжить поиск</returns>
        private int ProcessStartTags(int startIndx, ref string strHtml, ref System.Collections.Generic.Stack<string> stackTags, ref bool allTagsValid)
        {
            // Scans opening tags from startIndx up to the first "</". It skips tags that end in
            // "/>", and for each other tag it pushes the closing tag built from the text before
            // the first space. For '<a href="x">' it pushes "</a>". It returns the index of the
            // next '<' (the closing tag), or the end of the last opening tag when none follows. A
            // tag without '>' is reported as invalid, at its start.
            int tagStart = -1;
            int tagEnd = -1;
            int closingTagStart = -1;
            int selfClosingEnd = -1;
            int spacePos = -1;
            int retVal = -1;


            //ищем открывающий тэг, начиная с позиции startIndx
            tagStart = strHtml.IndexOf('<', startIndx);
            //ищем конец открывающего тэга
            tagEnd = strHtml.IndexOf('>', startIndx);

            //ищем закрывающий тэг
            closingTagStart = strHtml.IndexOf("</", startIndx);            

            //проверяем случай, когда нет закрывающего тэга
            if (closingTagStart == -1)
            {
                // Without any closing tag, every remaining opening tag is processed.
                closingTagStart = strHtml.Length;
            }
                

            while ((tagStart < closingTagStart) && tagStart > -1)
            {
                /*  Имеем необходимость поиска конечного "/>", который обозначает, что 
                 *  данный тег самозакрывающийся (например: <br />, <img ... />).
                 *  Необходимость возникает в разных ситуациях, в т.ч. когда
                 *  в 'strSource' встречается несанкционированный текст, не 
                 *  включенный в тэги:
                 *   
                 *  для str1 = "<span style... /> Это текст, который не в тегах... <tag...>...</tag>" 
                 *  закрывающий тег для первого '>' найдется где-то во втором случае.
                 *   ЗДЕСЬ ВАЖНО ОТМЕТИТЬ!  ЕСЛИ ВСТРЕЧАЕТСЯ ТАКАЯ СИТУАЦИЯ, ОБЪЯВЛЯЕМ
                 *  ДАННУЮ ДЕЙСТВИИТЕЛЬНЫМ (allTagsValid = true) И ОБХОДИМ СИТУАЦИЮ
                 *  ПРИ ПОИСКЕ ЗАКРЫВАЮЩЕГО ТЭГА
                 */
                selfClosingEnd = strHtml.IndexOf("/>", tagStart);
                // A "/>" counts only if it comes before the tag's first '>'; a later "/>" belongs
                // to another tag.
                if (selfClosingEnd > -1 && selfClosingEnd < strHtml.IndexOf('>', tagStart))
                {
                    //этот тэг самозакрывающийся, следует его обойти
                    tagStart = strHtml.IndexOf('<', selfClosingEnd + 2);
                }
                else // Ok.  Продолжаем обработку
                {                    
                    string tag = "";
                    //Ищем конечный символ '>'
                    tagEnd = strHtml.IndexOf('>', tagStart) + 1;
                    // IndexOf returned -1, which the +1 turned into 0, so the tag has no '>'.
                    if (tagEnd > 0)
                    {
                        // Берем весь тэг, включая стартовый '<', и определяем 
                        // его "тип" - "div", "td", "span", "a" и т.д.
                        tag = strHtml.Substring(tagStart, (tagEnd - tagStart));

                        // Определяем индекс конца типа тэга tag
                        spacePos = tag.IndexOf(' ');
                        //возможна ситуация, когда spacePos = -1.  это выполняется
                        //для таких тегов, как <br>, <hr> - у них нету атрибутов, 
                        // поэтому тип в этих тегах заканчивается символом ">" 
                        //(см. выше описание запуска данного момента кода).
                        if (spacePos > -1)
                        {
                            // Оставляем тип тэга.
                            tag = tag.Substring(0, spacePos) + '>';
                        }

                        //Спихиываем в стэк временный тег, соответствующий
                        //typ(tag) тэга
                        stackTags.Push(tag.Insert(1, "/"));
                    }
                    else //вырожденный случай - корявый тэг
                    {
                        allTagsValid = false;
                        return tagStart;
                    }

                    // Continues after the tag just pushed; -1 ends the loop when no '<' remains.
                    tagStart = strHtml.IndexOf('<', tagEnd);
                }
            }
            //Получаем конец "начального тэга"
            if (tagStart > -1)
            {
                retVal = tagStart;
            }
            else
            {
                retVal = tagEnd;
            }

            // Reaching here means every tag in the scanned range had a '>'.
            allTagsValid = true;
            return retVal;

        }


        /// <summary>
        /// Обработка закрывающих тегов, возникающих в диапазоне [startIndx, ...]
        /// </summary>
        /// <param name="startIndx">Позиция, в которой стоит искать</param>
        /// <param name="strHtml">Строка для поиска (ссылкой, необходимо, так 
        /// как возможно добавление тегов в конец</param>
        /// <param name="stackTags">Стак тегов (ссылкой, необходимо как 
        /// возможно добавление нового тега в его конец)</param>
        /// <param name="allTagsValid">Если все символы в интересующей нас области валидны</param>
        /// <returns>Новый startIndx, с которого можно продолжить поиск</returns>
        private int ProcessEndTags(int startIndx, ref string strHtml, ref System.Collections.Generic.Stack<string> stackTags, ref bool allTagsValid)
        {
            // Consumes a run of closing tags that starts exactly at the next '<', popping one
            // stack entry per tag without comparing names. It returns the index of the last '>'
            // consumed, which is valid. If no closing tag comes next, it returns -1 and leaves the
            // flag as it was. If a closing tag has no '>', it is invalid and the return is that
            // tag's start.
            int tagStart = -1;
            int tagEnd = -1;
            int closingTagStart = -1;
            int retVal = -1;

            //Ищем индекс начала закрывающего тега "</"
            closingTagStart = strHtml.IndexOf("</", startIndx); 
            //индекс начала открывающего тэга "<"
            tagStart = strHtml.IndexOf('<', startIndx);

            // Equal positions mean the next tag is a closing tag. Both are -1 when no tags remain,
            // which the second test excludes.
            while (closingTagStart == tagStart && closingTagStart > -1)
            {
                // Ищем конец закрывающего тэга.
                tagEnd = strHtml.IndexOf('>', closingTagStart);
                // An unterminated closing tag sets tagEnd to -1, so the check below marks it
                // invalid even after earlier tags were consumed.
                if (tagEnd == -1)
                {
                    break;
                }
                //Удаляем верхний тэг в стэке
                stackTags.Pop();
                closingTagStart = strHtml.IndexOf("</", tagEnd);
                tagStart = strHtml.IndexOf('<', tagEnd);

            }

            // At least the last closing tag examined was complete.
            if (tagEnd > -1)
            {
                retVal = tagEnd;
                allTagsValid = true;

            }
            else
            {
                if (closingTagStart > -1)
                {
                    allTagsValid = false;
                    retVal = closingTagStart;
                }
            }

            return retVal; 
        }



        /// <summary>
        /// Set only by CheckLicense. When true, Render appends a trial notice after the rows.
        /// </summary>
        private bool bTrial = false;
        /// <summary>
        /// Set only by CheckLicense. When true, mContent_Init skips configuration and Render shows
        /// only the expiry messages.
        /// </summary>
        private bool bTrialExpired = false;

        /// <summary>
        /// Set by mContent_Init on any configuration error. When true, Render registers no ticker
        /// script.
        /// </summary>
        private bool bError = false;
    }



}

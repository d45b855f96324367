/*
 * Edits the settings of a BriteLix web part from a SharePoint tool pane, using a simple table of
 * list and field-name inputs and an advanced table of scope, type and filter options. The
 * constructor creates every control once and wires the Init and PreRender handlers. Init fills the
 * list name, content type, list template and sort direction dropdowns from the current web and the
 * site collection's root web. CreateChildControls lays out both tables and loads each control from
 * the selected web part, and ApplyChanges writes the posted values back onto it. PreRender hides
 * the advanced table in simple mode and enables or clears the list picker depending on the search
 * scope.
 */
namespace Lorlevo.SPS2010.WebParts.BriteLix
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Collections;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Publishing.WebControls;
    using Microsoft.SharePoint.WebPartPages;

    /// <summary>
    /// The controls are fields so that the same instances are filled in Init, placed and loaded in
    /// CreateChildControls, read in ApplyChanges and adjusted in PreRender within one request.
    /// </summary>
    public class ListTickerToolPart : ToolPart
    {
        /// <summary>
        /// The simple table holds the mode checkbox, the list picker and the field inputs. The
        /// advanced table holds the scope, list type, content type, display filter fields and the
        /// audience checkbox, and it is the only table PreRender hides.
        /// </summary>
        protected Table simpleTable, advancedTable;
        protected CheckBox cbSimpleMode;
        /// <summary>
        /// The selected index of this dropdown, not its text, is what gets stored:
        /// CreateChildControls and ApplyChanges cast it to and from wsrSearchScope.
        /// </summary>
        protected DropDownList cbSearchScope;
        protected CheckBox cbFilterByAudience;
        protected DropDownList cbListNames;
        /// <summary>
        /// Item values differ per list: content types carry the content type id as a string, with
        /// "" meaning all types; list types carry the full template name; sort direction carries
        /// "Asc" or "Desc".
        /// </summary>
        protected DropDownList cbContentTypes, cbListTypes, cbSortDir;
        /// <summary>
        /// Every text box holds plain text that is stored as is, including image width and height.
        /// Only the description count is parsed to a number in ApplyChanges.
        /// </summary>
        protected TextBox tbGroupByField, tbTitleField, tbDisplayStart, tbDisplayEnd,
                          tbDateField, tbImageField, tbImageWidth, tbImageHeight, tbEndDateField,
                          tbDescrField, tbDescrCount, tbShowInTicker;

        /// <summary>
        /// Only the controls and their tooltips are built here. No SharePoint context is read until
        /// Init, so constructing the tool part needs no current web.
        /// </summary>
        public ListTickerToolPart()
        {
            this.Title           = "Data Roller Settings";
            this.ChromeState = PartChromeState.Normal;
            simpleTable          = new Table();
            simpleTable.Width    = Unit.Percentage(100);
            advancedTable        = new Table();
            advancedTable.Width = Unit.Percentage(100);
            cbSimpleMode         = new CheckBox();
            // Toggling the checkbox posts back at once, so PreRender can show or hide the advanced
            // table before the user saves anything.
            cbSimpleMode.AutoPostBack    = true;
            cbSimpleMode.CheckedChanged += new EventHandler(cbSimpleMode_CheckedChanged);
            cbSimpleMode.ToolTip         = "Data Roller Mode";
            cbSearchScope        = new DropDownList();
            // The order of these three items fixes the mapping to wsrSearchScope: index 0 is the
            // current site, and PreRender treats any index above 0 as a wider scope.
            cbSearchScope.Items.Add("Current Site");
            cbSearchScope.Items.Add("Current Site and Sub Sites");
            cbSearchScope.Items.Add("Entire Site Collection");
            // Changing the scope posts back at once, so PreRender can enable or disable the list
            // picker straight away.
            cbSearchScope.AutoPostBack = true;
            cbSearchScope.ToolTip      = "Select search scope";
            cbFilterByAudience = new CheckBox();
            cbFilterByAudience.ToolTip = "Filter By Audience";
            tbGroupByField       = new TextBox();
            tbGroupByField.ToolTip = "Sort content by this field";
            cbContentTypes       = new DropDownList();
            cbContentTypes.ToolTip = "Select content type";
            cbListTypes          = new DropDownList();
            cbListTypes.ToolTip = "Select list type";
            cbListNames          = new DropDownList();
            cbListNames.ToolTip = "Select list name";
            cbSortDir = new DropDownList();
            cbSortDir.ToolTip = "Select Sorting Direction";
            tbTitleField         = new TextBox();
            tbTitleField.ToolTip = "Title Field";
            tbDateField          = new TextBox();
            tbDateField.ToolTip = "Event Start Field (Type: Date and Time)";
            tbEndDateField       = new TextBox();
            tbEndDateField.ToolTip = "Event End Field (Type: Date and Time)";
            tbDescrField         = new TextBox();
            tbDescrField.ToolTip = "Description Field";
            tbDescrCount         = new TextBox();
            tbDescrCount.ToolTip = "Display first X characters of Description";
            tbImageField         = new TextBox();
            tbImageField.ToolTip = "Image Field";
            tbImageHeight        = new TextBox();
            tbImageHeight.ToolTip = "Image Height";
            tbImageWidth         = new TextBox();
            tbImageWidth.ToolTip = "Image Width";
            tbDisplayStart       = new TextBox();
            tbDisplayStart.ToolTip = "Display Start Field (Type: Date and Time)";
            tbDisplayEnd         = new TextBox();
            tbDisplayEnd.ToolTip = "Display End Field (Type: Date and Time)";
            tbShowInTicker       = new TextBox();
            tbShowInTicker.ToolTip = "The field defines which records display in the Data Roller (Type: Yes/No). Stay it empty to show all records";
            // Both handlers are attached to this tool part's own page lifecycle events, so the
            // dropdowns are filled before CreateChildControls selects saved entries in them.
            this.Init      += new EventHandler(ListTickerToolPart_Init);
            this.PreRender += new EventHandler(ListTickerToolPart_PreRender);
        }

        private void cbSimpleMode_CheckedChanged(object sender, System.EventArgs e)
        {
        }

        private void ListTickerToolPart_PreRender(object sender, EventArgs e)
        {
            // This runs in PreRender, after ApplyChanges and the postback from cbSimpleMode or
            // cbSearchScope, so visibility and the list picker's enabled state follow the
            // values just posted rather than those loaded in CreateChildControls.
            advancedTable.Visible = !cbSimpleMode.Checked;
            // In simple mode the list picker stays enabled whatever scope was saved, because the
            // scope dropdown sits in the advanced table, which is hidden then.
            if (cbSimpleMode.Checked)
                this.cbListNames.Enabled = true;
            else
            {
                // Index 0 of cbSearchScope is "Current Site", so any wider scope clears the
                // list name and disables the list picker, because a cross-site query has no single
                // list to name. The list can be chosen only in simple mode or with the
                // current-site scope.
                if (cbSearchScope.SelectedIndex > 0)
                {
                    // "" matches the blank item that Init adds first, so clearing the value
                    // selects that item rather than leaving nothing selected.
                    this.cbListNames.SelectedValue = "";
                    this.cbListNames.Enabled       = false;
                }
                else
                    this.cbListNames.Enabled = true;
            }
        }

        /// <summary>
        /// Reads SPContext.Current, so it needs a SharePoint request context. Items are appended,
        /// not replaced, so each dropdown starts from the empty control created in the constructor.
        /// </summary>
        private void ListTickerToolPart_Init(object sender, EventArgs e)
        {
            SPWeb web = SPContext.Current.Web;
            // One SortedList is reused for three passes and cleared between them. It orders
            // entries by key, so each dropdown is filled in alphabetical order of the full names.
            SortedList lsNames = new SortedList();

            // SortedList.Add throws on a duplicate key, so this pass depends on list titles within
            // one web being distinct.
            foreach (SPList li in web.Lists)
                lsNames.Add(li.Title, li.Title);

            // The blank first entry stands for no list. A saved empty ListName selects it, and
            // PreRender selects it when it clears the picker.
            cbListNames.Items.Add("");
            for (int i = 0; i < lsNames.Count; i++)
            {
                // Text and value are both the list title, so ListName stores the title and a
                // renamed list no longer matches its saved entry.
                string key = lsNames.GetKey(i).ToString();
                ListItem li = new ListItem(key, key);
                cbListNames.Items.Add(li);
            }

            lsNames.Clear();
            // Content types come from the root web of the site collection, not from the current
            // web, so types defined only in a sub site are not offered.
            SPWeb rootWeb = SPContext.Current.Site.RootWeb;
            SPContentTypeCollection ctypes = rootWeb.ContentTypes;
            foreach (SPContentType ct in ctypes)
            {
                // Hidden content types are left out, so a saved hidden type id finds no entry and
                // nothing is selected.
                if (ct.Hidden == false)
                {
                    string name = ct.Name;
                    // Names longer than 29 characters are cut to 27 plus "...", giving 30
                    // characters, e.g. a 40-character name becomes its first 27 characters and an
                    // ellipsis. The key is the full name, so two long names sharing those 27
                    // characters stay two entries.
                    if (name.Length > 29)
                            name = name.Substring(0, 27) + "...";
                    // Add throws on a duplicate full name. The item value is the content type id,
                    // which ApplyChanges stores as ContentTypeId.
                    lsNames.Add(ct.Name, new ListItem(name, ct.Id.ToString()));
                }
            }

            // The empty value means all content types, so a saved empty ContentTypeId selects this
            // entry back.
            cbContentTypes.Items.Add(new ListItem("All Content Types", ""));
            for (int i = 0; i < lsNames.Count; i++)
            {
                cbContentTypes.Items.Add((ListItem)lsNames.GetByIndex(i));
            }

            lsNames.Clear();
            // Templates come from the current web, while content types came from the root web.
            SPListTemplateCollection templates = web.ListTemplates;
            foreach (SPListTemplate template in templates)
            {
                string name = template.Name;
                // Same 27-character truncation as for content types, keyed by the full name too;
                // the value kept is the full template name, which ListTypeName stores, so two
                // templates of the same name give one entry.
                if (name.Length > 29)
                        name = name.Substring(0, 27) + "...";
                lsNames[template.Name] = new ListItem(name, template.Name);
            }

            // Unlike the other two dropdowns, list types get no blank entry, so there is no item
            // that stands for no list type.
            for (int i = 0; i < lsNames.Count; i++)
            {
                cbListTypes.Items.Add((ListItem)lsNames.GetByIndex(i));
            }

            // The values match the names of ContentByQueryWebPart.SortDirection, so
            // SortDir.ToString() in CreateChildControls finds the matching entry and ApplyChanges
            // maps it back.
            cbSortDir.Items.Add(new ListItem("Ascending", "Asc"));
            cbSortDir.Items.Add(new ListItem("Descending", "Desc"));
        }

        /// <summary>
        /// The dropdowns are filled in Init, before this runs, so selecting here finds the saved
        /// entries; a saved value that is no longer in the list selects none.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // Every property read below goes through dr, so this tool part works only when the
            // selected web part is a BriteLix; any other type gives null and the first property
            // access fails.
            BriteLix dr = this.ParentToolPane.SelectedWebPart as BriteLix;

            // SimpleMode
            this.Controls.Add(this.simpleTable);

            TableRow tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            TableCell cell = new TableCell();
            tr.Cells.Add(cell);
            cell.ColumnSpan = 2;
            // A nested table with no spacing or padding keeps the checkbox and its "Simple Mode"
            // label in two adjacent cells inside one row spanning two columns.
            Table subTable = new Table();
            subTable.CellSpacing = 0;
            subTable.CellPadding = 0;
            cell.Controls.Add(subTable);

            tr = new TableRow();
            subTable.Rows.Add(tr);
            cell = new TableCell();
            cell.Controls.Add(this.cbSimpleMode);
            tr.Cells.Add(cell);
            cell = new TableCell();
            tr.Cells.Add(cell);
            cell.Text  = "Simple Mode";
            // PreRender reads this Checked value (or a value posted over it) to decide whether the
            // advanced table is shown.
            cbSimpleMode.Checked = dr.SimpleMode;

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            Label lbl = new Label();
            lbl.Text = "List Name";
            cell.Controls.Add(lbl);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            this.cbListNames.SelectedIndex = cbListNames.Items.IndexOf(cbListNames.Items.FindByValue(dr.ListName));
            cell.Controls.Add(cbListNames);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            // Each setting below is built as a "UserSectionHead" row holding its label, followed
            // by a "UserSectionBody" row holding its input, and every row spans two columns.
            // "UserSectionTitle" rows start a group.
            cell.CssClass = "UserSectionTitle";
            cell.Text = "Fields";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Title Field";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbTitleField.Text = dr.TitleField;
            cell.Controls.Add(this.tbTitleField);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Start Date Field";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbDateField.Text = dr.DateField;
            cell.Controls.Add(this.tbDateField);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "End Date Field";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbEndDateField.Text = dr.EndDateField;
            cell.Controls.Add(this.tbEndDateField);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Description Field";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbDescrField.Text = dr.DescriptionField;
            cell.Controls.Add(this.tbDescrField);

           tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Description Characters Count";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            // The number is shown as text here and parsed back with Convert.ToInt32 in
            // ApplyChanges.
            this.tbDescrCount.Text = dr.DescrCount.ToString();
            cell.Controls.Add(this.tbDescrCount);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Image Field";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbImageField.Text = dr.ImageField;
            cell.Controls.Add(this.tbImageField);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Image Width (px)";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbImageWidth.Text = dr.ImageWidth;
            cell.Controls.Add(this.tbImageWidth);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Image Height (px)";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbImageHeight.Text = dr.ImageHeight;
            cell.Controls.Add(this.tbImageHeight);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Sort By Field";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            // The "Sort By Field" box reads and writes the GroupBy property.
            this.tbGroupByField.Text = dr.GroupBy;
            cell.Controls.Add(this.tbGroupByField);

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Sorting Order";

            tr = new TableRow();
            this.simpleTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            // Setting SelectedValue to a value not in the list throws. SortDir.ToString() gives
            // "Asc" or "Desc", which are the two values Init adds.
            cbSortDir.SelectedValue = dr.SortDir.ToString();
            cell.Controls.Add(cbSortDir);

            // AdvancedMode
            this.Controls.Add(this.advancedTable);

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            // "ms-TPHeader" styles the heading that starts the advanced section.
            cell.CssClass = "ms-TPHeader";
            cell.Text = "Advanced Settings";

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Search Scope";

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            // The enum value cast to int is the item index: 0, 1 or 2 select the three scopes
            // added in the constructor. Setting SelectedIndex to a value outside that range
            // throws.
            cbSearchScope.SelectedIndex = (int)dr.SearchScope;
            cell.Controls.Add(cbSearchScope);

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "List Type";

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            // The saved value is a full template name, matched against the template names that
            // Init stored as item values.
            this.cbListTypes.SelectedIndex = cbListTypes.Items.IndexOf(cbListTypes.Items.FindByValue(dr.ListTypeName));
            cell.Controls.Add(cbListTypes);

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Content Type";

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            // A saved empty ContentTypeId matches the "All Content Types" entry, whose value is
            // "".
            this.cbContentTypes.SelectedIndex = cbContentTypes.Items.IndexOf(cbContentTypes.Items.FindByValue(dr.ContentTypeId));
            cell.Controls.Add(cbContentTypes);

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionTitle";
            cell.Text = "Filter";

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Display Start Field";

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbDisplayStart.Text = dr.StartShowDateField;
            cell.Controls.Add(this.tbDisplayStart);

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Display End Field";

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbDisplayEnd.Text = dr.EndShowDateField;
            cell.Controls.Add(this.tbDisplayEnd);

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Display in the Data Roller Field";

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            cell.ColumnSpan = 2;
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionBody";
            this.tbShowInTicker.Text = dr.ShowInTickerField;
            cell.Controls.Add(this.tbShowInTicker);

            tr = new TableRow();
            this.advancedTable.Rows.Add(tr);
            cell = new TableCell();
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.ColumnSpan = 2;
            // A second nested table puts the audience checkbox in an 8-pixel cell with its label
            // in the next cell, in the same layout as the Simple Mode row.
            subTable = new Table();
            subTable.CellSpacing = 0;
            subTable.CellPadding = 0;
            cell.Controls.Add(subTable);

            tr = new TableRow();
            subTable.Rows.Add(tr);
            cell = new TableCell();
            cell.Width = Unit.Pixel(8);
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Controls.Add(this.cbFilterByAudience);
            this.cbFilterByAudience.Checked = dr.FilterByAudience;
            cell = new TableCell();
            tr.Cells.Add(cell);
            cell.CssClass = "UserSectionHead";
            cell.Text = "Filter By Audience";
        }

        /// <summary>
        /// Writes every control back onto the selected web part, using the same property each
        /// control was loaded from in CreateChildControls. The direct cast throws
        /// InvalidCastException if the selected web part is not a BriteLix.
        /// </summary>
        public override void ApplyChanges()
        {
            base.ApplyChanges();
            BriteLix wp = (BriteLix)this.ParentToolPane.SelectedWebPart;

            wp.SimpleMode        = this.cbSimpleMode.Checked;
            // When the blank entry is selected this stores "", which is the value
            // CreateChildControls matches to the blank entry on the next load.
            wp.ListName          = this.cbListNames.SelectedValue;
            wp.TitleField        = this.tbTitleField.Text;
            wp.DescriptionField  = this.tbDescrField.Text;
            wp.ImageField        = this.tbImageField.Text;
            wp.ImageHeight       = this.tbImageHeight.Text;
            wp.ImageWidth        = this.tbImageWidth.Text;
            wp.DateField         = this.tbDateField.Text;
            wp.EndDateField      = this.tbEndDateField.Text;
            // The "All Content Types" entry stores "", meaning no single content type.
            wp.ContentTypeId     = this.cbContentTypes.SelectedValue;
            wp.ListTypeName      = this.cbListTypes.SelectedValue;
            wp.StartShowDateField       = this.tbDisplayStart.Text;
            wp.EndShowDateField   = this.tbDisplayEnd.Text;
            wp.ShowInTickerField = this.tbShowInTicker.Text;
            wp.FilterByAudience  = this.cbFilterByAudience.Checked;
            wp.GroupBy           = this.tbGroupByField.Text;
            // A text such as "120" stores 120. Empty text, "abc" or a number too large for an int
            // throws inside Convert.ToInt32, and the empty catch then leaves DescrCount at its
            // previous value.
            try
            {
                wp.DescrCount = Convert.ToInt32(this.tbDescrCount.Text);
            }
            catch { }

            // This reverses the load: the index 0, 1 or 2 is cast back to wsrSearchScope in the
            // same order the constructor added the scope items.
            wp.SearchScope = (wsrSearchScope)this.cbSearchScope.SelectedIndex;
            // Any selected value other than "Asc" is stored as descending.
            if (cbSortDir.SelectedValue == "Asc")
                wp.SortDir = ContentByQueryWebPart.SortDirection.Asc;
            else
                wp.SortDir = ContentByQueryWebPart.SortDirection.Desc;

        }
    }
}

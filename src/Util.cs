/*
 * Builds a table of SharePoint list item values from a source table of item references (WebId,
 * ListId and ID per row), copying the requested columns from each item. Under elevated privileges
 * it opens each referenced web, fetches the item, fills a row column by column and then disposes
 * the web. Image columns are reduced to a URL or a url|width|height string. A fixed set of names
 * falls back to built-in item properties when the item lacks such a field, and rows whose lookup
 * fails are dropped silently.
 */
using System;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing.Fields;
using Microsoft.SharePoint.Publishing;
using System.Web;
using Microsoft.SharePoint.WebPartPages;


namespace Lorlevo.SPS2010.WebParts.BriteLix
{
    /// <summary>
    /// Stateless helpers; the only member reads SPContext, so it needs a current SharePoint request
    /// context.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Returns a new table with one column per distinct name in columns and one row per source
        /// row that resolves to an item. imageField picks the column that gets image handling; an
        /// empty string turns that handling off.
        /// </summary>
        public static System.Data.DataTable GetData(SPSite siteCollection,
                                                    System.Data.DataTable dtSource,
                                                    string[] columns,
                                                    wsrSearchScope searchScope,
                                                    string imageField)
        {
            //Здесь мы будем хранить полученную выборку
            DataTable resultTable = new DataTable();

            // Read before elevation, so the Site scope filter compares against the web of the
            // current request.
            Guid currentWebGuid = SPContext.Current.Web.ID;

            SPSecurity.RunWithElevatedPrivileges(delegate
            {

                // A name repeated in columns yields a single column, so later writes for that name
                // overwrite the same cell.
                DataTable dt = new DataTable();
                for (int i = 0; i < columns.Length; i++)
                {
                    if (!dt.Columns.Contains(columns[i])) dt.Columns.Add(columns[i]);
                }

                foreach (DataRow dr in dtSource.Rows)
                {
                    // Any exception for this source row, such as a malformed Guid, a missing list
                    // or item, or a null value in a fallback property, lands in the empty catch,
                    // and the row is never added.
                    try
                    {
                        DataRow thisRow = dt.NewRow();

                        Guid itemWeb = new Guid(dr["WebId"].ToString());
                        // Site scope skips items from other webs before any web is opened; other
                        // scope values keep every web.
                        if (searchScope == wsrSearchScope.Site)
                        {
                            if (currentWebGuid != itemWeb)
                                continue;
                        }

                        // The finally block below disposes this web, even when filling the row
                        // throws.
                        SPWeb SourceWeb = SPContext.Current.Site.OpenWeb(itemWeb);


                        try
                        {

                            //Берём элемент
                            SPList SourceList = SourceWeb.Lists[new Guid(dr["ListId"].ToString())];
                            SPListItem SourceItem = SourceList.GetItemById(Int32.Parse(dr["ID"].ToString()));


                            //Заполняем поля
                            for (int j = 0; j < columns.Length; j++)
                            {
                                if (columns[j] == "") continue;

                                // The link column always takes the item's encoded absolute URL,
                                // whether or not the item has a field of that name.
                                if (columns[j].ToLower() == "linkurl")
                                    thisRow[columns[j]] = SourceItem["EncodedAbsUrl"].ToString();
                                else
                                {

                                    if (SourceItem.Fields.ContainsField(columns[j]))
                                    {
                                        // A null field value becomes an empty string rather than
                                        // being left as DBNull.
                                        if (SourceItem[columns[j]] == null)
                                        {
                                            thisRow[columns[j]] = "";
                                        }
                                        else
                                        {

                                            // Matching ignores case, so an imageField of "Picture"
                                            // also handles a column named "picture".
                                            if (imageField != "" && columns[j].ToLower() == imageField.ToLower())
                                            {
                                                if (SourceItem[columns[j]] is System.String)
                                                {
                                                    string imgFld = SourceItem[columns[j]].ToString();
                                                    // Only the text before the first comma is kept, so
                                                    // "/img/a.png, Alt" yields "/img/a.png".
                                                    if (imgFld != "")
                                                        thisRow[columns[j]] = imgFld.Split(new Char[] { ',' })[0];
                                                    else
                                                        thisRow[columns[j]] = "";
                                                }
                                                else if (SourceItem[columns[j]] is Microsoft.SharePoint.Publishing.Fields.ImageFieldValue)
                                                {
                                                    ImageFieldValue imgFld = (ImageFieldValue)SourceItem[columns[j]];
                                                    // A publishing image value becomes url|width|height,
                                                    // e.g. "/img/a.png|120|80".
                                                    thisRow[columns[j]] = imgFld.ImageUrl + "|" + imgFld.Width.ToString() + "|" +
                                                        imgFld.Height.ToString();
                                                }
                                                else
                                                    thisRow[columns[j]] = "";
                                            }
                                            else
                                                thisRow[columns[j]] = SourceItem[columns[j]].ToString();
                                        }
                                    }
                                    else
                                    {

                                        // Names the item has no field for map to built-in
                                        // properties or fixed internal fields; any other name
                                        // leaves the cell as DBNull.
                                        switch (columns[j].ToLower())
                                        {
                                            case "linkurl":
                                                thisRow[columns[j]] = SourceItem["EncodedAbsUrl"].ToString();
                                                break;
                                            case "webid":
                                                thisRow[columns[j]] = SourceItem.Web.ID.ToString();
                                                break;
                                            case "listid":
                                                thisRow[columns[j]] = SourceItem.ParentList.ID.ToString();
                                                break;
                                            case "contenttypeid":
                                                thisRow[columns[j]] = SourceItem["ContentTypeId"].ToString();
                                                break;
                                            case "title":
                                                thisRow[columns[j]] = SourceItem.Title;
                                                break;
                                            case "guid":
                                                thisRow[columns[j]] = SourceItem["GUID"].ToString();
                                                break;
                                            case "descriptionevent":
                                                thisRow[columns[j]] = SourceItem["DescriptionEvent"].ToString();
                                                break;
                                            case "newsdate":
                                                thisRow[columns[j]] = SourceItem["NewsDate"].ToString();
                                                break;
                                            case "picturelink":
                                                // The default picture is written only when the value
                                                // is null; otherwise the cell stays unset.
                                                if (SourceItem["PictureLink"] == null)
                                                {
                                                    thisRow[columns[j]] = "/_layouts/images/GLOBGRAD.GIF";
                                                }
                                                break;
                                        }
                                    }
                                }

                            }

                            // Reached only after every column was filled without an exception.
                            dt.Rows.Add(thisRow);
                        }
                        finally
                        {
                            if (SourceWeb != null)
                                SourceWeb.Dispose();
                        }


                    }
                    catch
                    {
                        //ничего не делаем
                    }
                }

                // Until this assignment runs, the method would return the empty table created at
                // its start.
                resultTable = dt;
            });

            return resultTable;
        }
    }
}

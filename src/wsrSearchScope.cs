/*
 * Defines an enumeration naming three scope levels: site, subtree and site collection.
 */
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;


using System.Web;
using System.Web.UI.WebControls;

using Microsoft.SharePoint.Publishing;

namespace Lorlevo.SPS2010.WebParts.BriteLix
{
    /// <summary>
    /// Members default to int values 0, 1 and 2 in declaration order.
    /// </summary>
    public enum wsrSearchScope
    {
        Site,
        SubTree,
        SiteCollection
    }
   
  }

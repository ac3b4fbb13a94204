#region Imports

using System.Linq;
using Microsoft.Office.Server;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;
using System.Web.UI;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.Diagnostics;

#endregion

namespace VELNETRA.Search.Utilities
{
    public static class SearchContext_Extensions
    {
        /// <summary>
        /// Extension to retrieve one managed property of the context, throws if not found
        /// </summary>
        /// <param name="searchContext">the Search Context to use in the extension method</param>
        /// <param name="name">the name of the managed property to retrieve</param>
        public static ManagedProperty GetManagedProperty (this SearchContext searchContext, string name)
        {
            // First() throws InvalidOperationException when no name matches exactly; the
            // comparison is ordinal and case-sensitive.
            return new Schema (searchContext).AllManagedProperties.Cast<ManagedProperty> ().Where (x => x.Name == name).First ();
        }
    }
}

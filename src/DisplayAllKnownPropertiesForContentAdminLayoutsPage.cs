/*
 * Shows a grid of the property names and values stored on the document found at the URL in the
 * "Url" query string parameter. OnLoad checks that URL and stores it in ItemUrl.
 * FindItemPropertiesOrNull then opens the site and web around it and asks the web for the object
 * at that path. The object is resolved to a file, and each entry of the file's property bag is
 * copied into a dictionary. That dictionary becomes a two-column DataTable bound to gridView.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using Microsoft.Office.Server.Search.Administration;
using System.Data;
using System.Data.Sql;

#endregion

namespace VELNETRA.Search.Utilities
{
    public class DisplayAllKnownPropertiesForContentAdminLayoutsPage : LayoutsPageBase
    {
        #region Controls

        protected SPGridView gridView;

        #endregion

        #region Properties

        /// <summary>
        /// Set by the constructor or by OnLoad, and read by FindItemPropertiesOrNull, so it has to
        /// hold a URL before that method is called.
        /// </summary>
        private string ItemUrl { get; set; }

        #endregion

        #region Ctors

        public DisplayAllKnownPropertiesForContentAdminLayoutsPage ()
        {
        }

        public DisplayAllKnownPropertiesForContentAdminLayoutsPage (string itemUrl)
        {
            ItemUrl = itemUrl;
        }

        #endregion

        #region Handlers

        protected override void OnLoad (EventArgs e)
        {
            base.OnLoad (e);

            string requestedUrl = HttpContext.Current.Request.QueryString ["Url"];

            // When the parameter is missing, empty or not a well-formed URI, or no properties are
            // found, the grid is never bound and the page shows nothing.
            if (!string.IsNullOrEmpty (requestedUrl)) {

                if (Uri.IsWellFormedUriString (requestedUrl, UriKind.RelativeOrAbsolute)) {

                    ItemUrl = requestedUrl;

                    var itemProperties = FindItemPropertiesOrNull ();

                    if (itemProperties != null) {

                        DataTable gridDataTable = GenerateDataTableOfItemProperties (itemProperties);

                        gridView.DataSource = gridDataTable;
                        gridView.DataBind ();

                    }
                }
            }
        }

        #endregion

        #region Processing

        private static DataTable GenerateDataTableOfItemProperties (Dictionary<string, string> properties)
        {
            DataTable dataTable = new DataTable ();

            // Column names here must match the row indexers below.
            dataTable.AddColumns (new string[] { "Field", "Value" });

            foreach (var keyValue in properties) {
                DataRow row = dataTable.NewRow ();

                row ["Field"] = keyValue.Key;
                row ["Value"] = keyValue.Value;

                dataTable.Rows.Add (row);
            }

            return dataTable;
        }

        public Dictionary<string, string> FindItemPropertiesOrNull ()
        {
            using (SPSite contextSite = new SPSite (ItemUrl)) {

                string webUrl = contextSite.Url;
                // Removing the site URL leaves the server-relative rest. For example, the site URL
                // followed by /Docs/a.docx?v=2 leaves /Docs/a.docx?v=2.
                string fileComponent = ItemUrl.Replace (webUrl, string.Empty);

                // Split on a URL with no '?' returns the whole string as its single element, so
                // index 0 always exists.
                string path = fileComponent.Split ("?".ToCharArray ())[0];

                // The query string is cut off before OpenWeb and the object lookup, and false asks
                // for the closest existing web rather than an exact match, so a path naming a
                // document opens its containing web.
                using (SPWeb web = contextSite.OpenWeb (path, false)) {
                    // Any failure in the lookup becomes null, and OnLoad then leaves the grid
                    // unbound.
                    try {

                        return GeneratePropertiesFromItemInWeb (path, web);

                    } catch {
                        return null;
                    }
                }
            }
        }

        private static Dictionary<string, string> GeneratePropertiesFromItemInWeb (string path, SPWeb web)
        {
            object itemObject = web.GetObject (path);

            var itemAtPath = GetFileOrNull (itemObject);

            Dictionary<string, string> properties = new Dictionary<string, string> ();

            // When the object is not a file, an empty dictionary is returned rather than null, so
            // OnLoad still binds a table with no rows.
            if (null != itemAtPath) {
                AddFileProperties (properties, itemAtPath);
            }

            return properties;

        }

        private static SPFile GetFileOrNull (object itemObject)
        {
            // A list item counts only when it has a file that exists. Anything else yields null.
            if (itemObject is SPFile) return (itemObject as SPFile);

            if (itemObject is SPListItem) {
                SPListItem item = itemObject as SPListItem;

                if (null != item.File) {
                    if (item.File.Exists)
                        return item.File;
                }
            }

            return null;
        }

        private static SPListItem GetItemOrNull (object itemObject)
        {
            if (itemObject is SPListItem) return (itemObject as SPListItem);

            if (itemObject is SPFile) {
                SPFile file = itemObject as SPFile;

                if (null != file.Item) {
                    return file.Item;
                }
            }

            return null;
        }

        private static void AddItemProperties (Dictionary<string, string> itemProperties, SPListItem itemAtPath)
        {
            if (null != itemAtPath) {

                var itemFields = itemAtPath.Fields.Cast<SPField> ();

                foreach (SPField field in itemFields) {
                    try {
                        itemProperties.Add (field.Title, string.Format ("{0}",
                            itemAtPath [field.Id]));
                    } catch (Exception) {
                    }
                }
            }
        }

        private static void AddFileProperties (Dictionary<string, string> itemProperties, SPFile itemAtPath)
        {
            var propertyDictionary = itemAtPath.Properties;

            // Dictionary.Add throws on a repeated key, and the catch swallows it, so the first
            // value for a key is kept. Formatting a null value with {0} gives an empty string.
            foreach (string keyName in propertyDictionary.Keys) {
                try {
                    itemProperties.Add (keyName, string.Format ("{0}", propertyDictionary [keyName]));
                } catch (Exception) {
                }
            }
        }

        #endregion
    }
}

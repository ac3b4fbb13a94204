/*
 * Builds a grid describing every property that the full-text query engine reports and that also
 * has a managed property in the search schema. OnLoad derives the SPSite, then the ServerContext
 * from it, then the SearchContext from that. CreateDataTable needs the ServerContext to list
 * properties. GenerateRowOrNullForProperty needs the SearchContext to look up each managed
 * property. These contexts must therefore be set first, either by OnLoad or by the three-argument
 * constructor.
 */
#region Imports

using System;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.Office.Server;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;
using System.Web.UI;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.Diagnostics;
using Microsoft.Office.Server.Search.Query;
using System.Data;

#endregion

namespace VELNETRA.Search.Utilities
{
    public class DisplayHiddenAttributesOfSearchMetadataAdminLayoutsPage : LayoutsPageBase
    {
        #region Column Names

        /// <summary>
        /// Each constant serves both as a column name in CreateDataTable and as the row indexer, so
        /// renaming one keeps both in step.
        /// </summary>
        private const string Title = "Title";
        private const string FullTextQueriable = "FullTextQueriable";
        private const string Retrievable = "Retrievable";
        private const string Type = "type";
        private const string Weight = "Weight";
        private const string DocumentsFound = "DocumentsFound";
        private const string CrawledProperties = "CrawledProperties";

        #endregion

        #region Controls

        protected SPGridView gridView;

        #endregion

        #region Properties

        private SearchContext SearchContext { get; set; }
        private ServerContext ServerContext { get; set; }
        private SPSite CurrentSite { get; set; }

        #endregion

        #region Ctors

        public DisplayHiddenAttributesOfSearchMetadataAdminLayoutsPage (SearchContext searchContext, ServerContext serverContext, SPSite currentSite)
        {
            ServerContext = serverContext;
            SearchContext = searchContext;
            CurrentSite = currentSite;
        }

        public DisplayHiddenAttributesOfSearchMetadataAdminLayoutsPage ()
        {
        }

        #endregion

        #region Handlers

        protected override void OnLoad (EventArgs e)
        {
            base.OnLoad (e);

            // create context objects
            CurrentSite = SPContext.Current.Site;
            ServerContext = ServerContext.GetContext (CurrentSite);
            // This depends on the ServerContext set on the line before.
            SearchContext = SearchContext.GetContext (ServerContext);

            DataTable summaryTable = CreateDataTable ();

            gridView.DataSource = summaryTable;
            gridView.DataBind ();
        }

        #endregion

        #region Processing

        public DataTable CreateDataTable ()
        {
            var summaryTable = new DataTable ();

            summaryTable.AddColumns (new string[] {
                Title,
                FullTextQueriable,
                Retrievable,
                Type,
                Weight,
                DocumentsFound,
                CrawledProperties,
            });

            using (var fullTextQuery = new FullTextSqlQuery (ServerContext)) {

                // A null row means no usable managed property, and that property is left out of
                // the table.
                foreach (PropertyInformation property in fullTextQuery.GetProperties ()) {

                    DataRow row = GenerateRowOrNullForProperty (summaryTable, property);

                    if (null != row) {
                        summaryTable.Rows.Add (row);
                    }
                }
            }

            return summaryTable;
        }

        private DataRow GenerateRowOrNullForProperty (DataTable dataTable, PropertyInformation property)
        {

            try {
                // GetManagedProperty uses First, which throws when the schema has no property of
                // that name. That exception is caught below, logged, and turns into a null row.
                ManagedProperty managedProperty = SearchContext.GetManagedProperty (property.Name);

                if (null != managedProperty) {

                    DataRow row = dataTable.NewRow ();

                    row [Title] = property.Name;
                    row [FullTextQueriable] = property.FullTextQueriable;
                    row [Retrievable] = property.Retrievable;
                    row [Type] = property.Type.Name;
                    row [Weight] = string.Format ("{0}", managedProperty.Weight);

                    // The CrawledProperties column holds the number of crawled-property mappings,
                    // not their names.
                    row [CrawledProperties] = string.Format ("{0}", managedProperty.GetMappings ().Count);

                    bool lowerBound;
                    int documentsFoundWithProperty = managedProperty.GetDocumentsFound (out lowerBound);

                    // A lower-bound count is shown with a prefix. For example, 500 with lowerBound
                    // true becomes "> 500", and with false it becomes "500".
                    row [DocumentsFound] = lowerBound ? string.Format ("> {0}", documentsFoundWithProperty) : string.Format ("{0}", documentsFoundWithProperty);

                    return row;
                }
            } catch (Exception) {

                // Only the property name is logged, and the exception itself is discarded.
                PortalLog.LogString ("CustomSearch: ManagedProperty Attributes: Error creating row with name: {0}", property.Name);

            }

            return null;
        }

        #endregion

    }
}

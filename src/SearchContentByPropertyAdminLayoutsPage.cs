/*
 * Runs a full-text search over one chosen site collection and shows up to 20 Title and URL results
 * in a grid. OnInit fills one drop-down with every property the query engine reports and another
 * with the URL of each site collection in each web application. OnInit also preselects the
 * property named in the "Property" query string parameter, or "Title" when there is none. OnLoad
 * reads the text box and selections, and only when a search term is present does it open the
 * chosen site and call GenerateDataTableOfResults to build and run the query.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.Office.Server.Search.Query;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;
using System.Web.UI;

#endregion

namespace VELNETRA.Search.Utilities
{
    public class SearchContentByPropertyAdminLayoutsPage : LayoutsPageBase
    {
        #region Controls

        protected SPGridView gridView;
        protected TextBox SearchFieldTextBox;
        protected DropDownList AllManagedPropertiesDropDown;
        protected DropDownList AllSitesDropDown;
        protected Button DoSearchButton;

        #endregion

        #region Properties

        private string FieldName { get; set; }

        private string SearchTerm { get; set; }

        private SPSite CurrentSite { get; set; }

        #endregion

        #region Constructors

        public SearchContentByPropertyAdminLayoutsPage (string fieldName, string searchTerm, SPSite contextSite)
        {
            FieldName = fieldName;
            SearchTerm = searchTerm;
            CurrentSite = contextSite;
        }

        public SearchContentByPropertyAdminLayoutsPage ()
        {
        }

        #endregion

        #region Handlers

        protected override void OnInit (EventArgs e)
        {
            base.OnInit (e);

            CurrentSite = SPContext.Current.Site;

            // The lists are filled in OnInit on every request, so the items exist before posted
            // selections are applied ahead of OnLoad.
            using (FullTextSqlQuery fullTextQuery = new FullTextSqlQuery (Microsoft.Office.Server.ServerContext.GetContext (CurrentSite))) {

                var propertyListItems = from x in fullTextQuery.GetProperties ()
                         select new ListItem (x.Name);

                AllManagedPropertiesDropDown.Items.AddRange (propertyListItems.ToArray ());

                string queryStringProperty = HttpContext.Current.Request.QueryString ["Property"];

                if (string.IsNullOrEmpty (queryStringProperty))
                    queryStringProperty = "Title";

                // FindByText returns null for an unknown name, and then the selection is left
                // unchanged.
                ListItem selectedProperty = AllManagedPropertiesDropDown.Items.FindByText (queryStringProperty);

                if (selectedProperty != null)
                    selectedProperty.Selected = true;
            }

            SPWebApplicationCollection allWebApps = SPWebService.ContentService.WebApplications;

            foreach (SPWebApplication webApp in allWebApps) {
                foreach (SPSite site in webApp.Sites) {
                    AllSitesDropDown.Items.Add (new ListItem (site.Url));
                    // Only the URL is kept, so each site is disposed right after being read.
                    site.Dispose ();
                }
            }

        }

        protected override void OnLoad (EventArgs e)
        {
            base.OnLoad (e);

            SearchTerm = SearchFieldTextBox.Text;
            FieldName = AllManagedPropertiesDropDown.SelectedValue;

            if (string.IsNullOrEmpty (FieldName))
                FieldName = "Title";

            if (!string.IsNullOrEmpty (SearchTerm)) {

                // With no explicit choice, SelectedValue is the first listed site URL.
                using (SPSite searchScopeSite = new SPSite (AllSitesDropDown.SelectedValue)) {

                    DataTable gridDataTable = GenerateDataTableOfResults (searchScopeSite);

                    gridView.DataSource = gridDataTable;
                    gridView.DataBind ();
                }
            }
        }

        #endregion

        #region Processing

        public DataTable GenerateDataTableOfResults (SPSite searchScopeSite)
        {
            ResultTableCollection resultCollection;
            DataTable results = null;

            // Only names made of letters, digits and underscores are placed in the query. Anything
            // else falls back to Title, so "Author;x" searches Title.
            string safeFieldName = (FieldName != null && FieldName.All (c => char.IsLetterOrDigit (c) || c == '_')) ? FieldName : "Title";
            // Single quotes are doubled so the term stays inside the quoted literal. For example,
            // O'Brien becomes O''Brien.
            string safeSearchTerm = (SearchTerm ?? string.Empty).Replace ("'", "''");

            using (FullTextSqlQuery fullTextQuery = new FullTextSqlQuery (Microsoft.Office.Server.ServerContext.GetContext (searchScopeSite))) {

                fullTextQuery.QueryText = string.Format ("select Title, URL from scope() where freetext({0}, '{1}')", safeFieldName, safeSearchTerm);
                fullTextQuery.ResultTypes = ResultType.RelevantResults;
                fullTextQuery.AuthenticationType = QueryAuthenticationType.NtAuthenticatedQuery;
                fullTextQuery.TrimDuplicates = true;
                fullTextQuery.KeywordInclusion = KeywordInclusion.AllKeywords;
                fullTextQuery.SiteContext = new Uri (searchScopeSite.Url);
                // No more than 20 result rows are returned, and exact duplicates are trimmed
                // first.
                fullTextQuery.RowLimit = 20;
                resultCollection = fullTextQuery.Execute ();
                // Only the relevant-results table is requested above, so it is the one read here.
                ResultTable itemTable = resultCollection [ResultType.RelevantResults];

                results = new DataTable ();

                //Load DataTable with either a DataReader or an ItemTable
                results.Load (itemTable, LoadOption.OverwriteChanges);
            }

            return results;
        }

        #endregion
    }
}

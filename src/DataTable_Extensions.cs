#region Usings

using System.Data;

#endregion

namespace VELNETRA.Search.Utilities
{
    public static class DataTable_Extensions
    {
        /// <summary>
        /// Extension to add multiple columns to a data table within one expression
        /// </summary>
        /// <param name="dataTable">the data table to modify</param>
        /// <param name="columns">a string array of column names to add</param>
        public static void AddColumns (this DataTable dataTable, string[] columns)
        {
            foreach (string column in columns) {
                dataTable.Columns.Add (column);
            }
        }
    }
}

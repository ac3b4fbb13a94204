// Stand-in for SharePoint's search, not SharePoint: the schema and the full-text queries that
// src/ uses, answered from the farm file's schema and files.

#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;

#endregion

namespace Microsoft.Office.Server
{
    /// <summary>The server context of a site collection.</summary>
    public class ServerContext
    {
        /// <summary>The server context of the site collection; the farm has one search.</summary>
        public static ServerContext GetContext (SPSite site)
        {
            return new ServerContext ();
        }
    }
}

namespace Microsoft.Office.Server.Diagnostics
{
    /// <summary>The server log.</summary>
    public static class PortalLog
    {
        /// <summary>Writes the formatted line to standard error.</summary>
        public static void LogString (string format, params object[] args)
        {
            Console.Error.WriteLine (format, args);
        }
    }
}

namespace Microsoft.Office.Server.Search.Administration
{
    /// <summary>The search of a server context.</summary>
    public class SearchContext
    {
        /// <summary>The search of the server context.</summary>
        public static SearchContext GetContext (ServerContext context)
        {
            return new SearchContext ();
        }
    }

    /// <summary>The search schema.</summary>
    public class Schema
    {
        /// <summary>The schema of the search.</summary>
        public Schema (SearchContext context)
        {
        }

        /// <summary>The managed properties: the reported properties of the farm file that have a weight.</summary>
        public IEnumerable<ManagedProperty> AllManagedProperties
        {
            get { return Managed; }
        }

        internal static IEnumerable<ManagedProperty> Managed
        {
            get { return Farm.Root.Element ("schema").Elements ("property").Where (p => null != p.Attribute ("weight")).Select (p => new ManagedProperty (p)); }
        }
    }

    /// <summary>A managed property and the crawled properties mapped to it.</summary>
    public class ManagedProperty
    {
        private readonly XElement element;

        internal ManagedProperty (XElement element)
        {
            this.element = element;
        }

        /// <summary>The name of the property.</summary>
        public string Name
        {
            get { return (string) element.Attribute ("name"); }
        }

        /// <summary>The weight of the property.</summary>
        public float Weight
        {
            get { return (float) element.Attribute ("weight"); }
        }

        /// <summary>The names of the crawled properties mapped to this property.</summary>
        public List<string> GetMappings ()
        {
            return ((string) element.Attribute ("crawled") ?? string.Empty).Split ((char[]) null, StringSplitOptions.RemoveEmptyEntries).ToList ();
        }

        /// <summary>The number of files with a value for this property, at most the farm's limit, which is then a lower bound.</summary>
        public int GetDocumentsFound (out bool lowerBound)
        {
            int limit = (int) element.Parent.Attribute ("documentLimit");
            int count = Farm.Root.Descendants ("file").Count (file => null != ValueIn (file));

            lowerBound = count >= limit;
            return Math.Min (count, limit);
        }

        internal string ValueIn (XElement file)
        {
            return GetMappings ()
                .Select (crawled => file.Elements ("property").FirstOrDefault (p => (string) p.Attribute ("name") == crawled))
                .Where (p => null != p)
                .Select (p => (string) p.Attribute ("value"))
                .FirstOrDefault ();
        }
    }
}

namespace Microsoft.Office.Server.Search.Query
{
    /// <summary>The result tables that a query asks for.</summary>
    [Flags]
    public enum ResultType
    {
        /// <summary>The files that match the query.</summary>
        RelevantResults = 1,
    }

    /// <summary>How a query is authenticated.</summary>
    public enum QueryAuthenticationType
    {
        /// <summary>As the Windows user of the request.</summary>
        NtAuthenticatedQuery,
    }

    /// <summary>Which words of the term a match must hold.</summary>
    public enum KeywordInclusion
    {
        /// <summary>Every word.</summary>
        AllKeywords,
    }

    /// <summary>A property that the query engine reports.</summary>
    public class PropertyInformation
    {
        /// <summary>The name of the property.</summary>
        public string Name { get; internal set; }

        /// <summary>The type of the property's values.</summary>
        public Type Type { get; internal set; }

        /// <summary>Whether the property can be searched as free text.</summary>
        public bool FullTextQueriable { get; internal set; }

        /// <summary>Whether the property can be returned in results.</summary>
        public bool Retrievable { get; internal set; }
    }

    /// <summary>A query in the full-text SQL syntax: select columns from scope() where freetext(property, 'term').</summary>
    public class FullTextSqlQuery : IDisposable
    {
        /// <summary>A query on the search of the server context.</summary>
        public FullTextSqlQuery (ServerContext context)
        {
        }

        /// <summary>The query text.</summary>
        public string QueryText { get; set; }

        /// <summary>The result tables to return.</summary>
        public ResultType ResultTypes { get; set; }

        /// <summary>How the query is authenticated.</summary>
        public QueryAuthenticationType AuthenticationType { get; set; }

        /// <summary>Whether a row equal to an earlier one is dropped.</summary>
        public bool TrimDuplicates { get; set; }

        /// <summary>Which words of the term a match must hold.</summary>
        public KeywordInclusion KeywordInclusion { get; set; }

        /// <summary>The URL of the site collection whose files are searched.</summary>
        public Uri SiteContext { get; set; }

        /// <summary>The most rows returned.</summary>
        public int RowLimit { get; set; }

        /// <summary>The properties that the query engine reports.</summary>
        public PropertyInformation[] GetProperties ()
        {
            return Farm.Root.Element ("schema").Elements ("property").Select (p => new PropertyInformation {
                Name = (string) p.Attribute ("name"),
                Type = System.Type.GetType ((string) p.Attribute ("type"), true),
                FullTextQueriable = (bool) p.Attribute ("fullTextQueriable"),
                Retrievable = (bool) p.Attribute ("retrievable"),
            }).ToArray ();
        }

        /// <summary>Finds the files of the site collection whose value for the property holds every word of the term, ignoring case.</summary>
        public ResultTableCollection Execute ()
        {
            Match query = Regex.Match (QueryText, @"^select (.+) from scope\(\) where freetext\((\w+), '((?:[^']|'')*)'\)$", RegexOptions.IgnoreCase);

            if (!query.Success)
                throw new ArgumentException ("Unsupported query: " + QueryText);

            string[] columns = query.Groups [1].Value.Split (',').Select (column => column.Trim ()).ToArray ();
            string[] words = query.Groups [3].Value.Replace ("''", "'").Split ((char[]) null, StringSplitOptions.RemoveEmptyEntries);
            ManagedProperty property = Schema.Managed.FirstOrDefault (p => p.Name == query.Groups [2].Value);
            ManagedProperty[] columnProperties = columns.Select (column => Schema.Managed.FirstOrDefault (p => p.Name == column)).ToArray ();
            SPSite site = new SPSite (SiteContext.AbsoluteUri);
            DataTable table = new DataTable ();

            foreach (string column in columns) {
                table.Columns.Add (column);
            }

            foreach (XElement file in site.Element.Elements ("file")) {
                string value = null == property ? null : property.ValueIn (file);

                if (null == value || !words.All (word => value.IndexOf (word, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;

                object[] row = columns.Select ((column, i) => string.Equals (column, "URL", StringComparison.OrdinalIgnoreCase)
                    ? site.Url + "/" + (string) file.Attribute ("url")
                    : null == columnProperties [i] ? null : columnProperties [i].ValueIn (file)).ToArray ();

                if (TrimDuplicates && table.Rows.Cast<DataRow> ().Any (earlier => earlier.ItemArray.SequenceEqual (row.Select (cell => cell ?? DBNull.Value))))
                    continue;

                if (table.Rows.Count < RowLimit)
                    table.Rows.Add (row);
            }

            ResultTableCollection results = new ResultTableCollection ();

            if ((ResultTypes & ResultType.RelevantResults) != 0)
                results.Add (ResultType.RelevantResults, new ResultTable (table));

            return results;
        }

        /// <summary>Releases the query.</summary>
        public void Dispose ()
        {
        }
    }

    /// <summary>The result tables of a query, by type.</summary>
    public class ResultTableCollection : Dictionary<ResultType, ResultTable>
    {
    }

    /// <summary>A table of results, read as a data reader.</summary>
    public class ResultTable : DbDataReader
    {
        private readonly DataTableReader reader;

        internal ResultTable (DataTable table)
        {
            reader = table.CreateDataReader ();
        }

        // Each member below hands on to the reader of the table.
        public override object this [int ordinal] { get { return reader [ordinal]; } }
        public override object this [string name] { get { return reader [name]; } }
        public override int Depth { get { return reader.Depth; } }
        public override int FieldCount { get { return reader.FieldCount; } }
        public override bool HasRows { get { return reader.HasRows; } }
        public override bool IsClosed { get { return reader.IsClosed; } }
        public override int RecordsAffected { get { return reader.RecordsAffected; } }
        public override bool GetBoolean (int ordinal) { return reader.GetBoolean (ordinal); }
        public override byte GetByte (int ordinal) { return reader.GetByte (ordinal); }
        public override long GetBytes (int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return reader.GetBytes (ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar (int ordinal) { return reader.GetChar (ordinal); }
        public override long GetChars (int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return reader.GetChars (ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName (int ordinal) { return reader.GetDataTypeName (ordinal); }
        public override DateTime GetDateTime (int ordinal) { return reader.GetDateTime (ordinal); }
        public override decimal GetDecimal (int ordinal) { return reader.GetDecimal (ordinal); }
        public override double GetDouble (int ordinal) { return reader.GetDouble (ordinal); }
        public override IEnumerator GetEnumerator () { return reader.GetEnumerator (); }
        public override Type GetFieldType (int ordinal) { return reader.GetFieldType (ordinal); }
        public override float GetFloat (int ordinal) { return reader.GetFloat (ordinal); }
        public override Guid GetGuid (int ordinal) { return reader.GetGuid (ordinal); }
        public override short GetInt16 (int ordinal) { return reader.GetInt16 (ordinal); }
        public override int GetInt32 (int ordinal) { return reader.GetInt32 (ordinal); }
        public override long GetInt64 (int ordinal) { return reader.GetInt64 (ordinal); }
        public override string GetName (int ordinal) { return reader.GetName (ordinal); }
        public override int GetOrdinal (string name) { return reader.GetOrdinal (name); }
        public override DataTable GetSchemaTable () { return reader.GetSchemaTable (); }
        public override string GetString (int ordinal) { return reader.GetString (ordinal); }
        public override object GetValue (int ordinal) { return reader.GetValue (ordinal); }
        public override int GetValues (object[] values) { return reader.GetValues (values); }
        public override bool IsDBNull (int ordinal) { return reader.IsDBNull (ordinal); }
        public override bool NextResult () { return reader.NextResult (); }
        public override bool Read () { return reader.Read (); }
        public override void Close () { reader.Close (); }
    }
}

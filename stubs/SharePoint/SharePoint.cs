// Stand-in for SharePoint's object model, not SharePoint: the site collections, files and list
// items that src/ reads, taken from the farm file that the host names.

#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;

#endregion

namespace Microsoft.SharePoint
{
    /// <summary>The farm file, named by the SHAREPOINT_FARM environment variable and read once.</summary>
    internal static class Farm
    {
        private static XElement root;

        internal static XElement Root
        {
            get { return root ?? (root = XElement.Load (Environment.GetEnvironmentVariable ("SHAREPOINT_FARM"))); }
        }
    }

    /// <summary>A site collection of the farm.</summary>
    public class SPSite : IDisposable
    {
        internal readonly XElement Element;

        /// <summary>Opens the site collection whose URL is the longest prefix of the given URL.</summary>
        public SPSite (string requestUrl)
        {
            Element = Farm.Root.Descendants ("site")
                .Where (site => requestUrl.StartsWith ((string) site.Attribute ("url"), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending (site => ((string) site.Attribute ("url")).Length)
                .FirstOrDefault ();

            if (null == Element)
                throw new FileNotFoundException ("No site collection holds " + requestUrl);
        }

        /// <summary>The absolute URL of the site collection.</summary>
        public string Url
        {
            get { return (string) Element.Attribute ("url"); }
        }

        /// <summary>Opens the closest existing web; a site collection here has only its root web.</summary>
        public SPWeb OpenWeb (string strUrl, bool requireExactUrl)
        {
            return new SPWeb (this);
        }

        /// <summary>Releases the site collection.</summary>
        public void Dispose ()
        {
        }
    }

    /// <summary>The root web of a site collection.</summary>
    public class SPWeb : IDisposable
    {
        private readonly SPSite site;

        internal SPWeb (SPSite site)
        {
            this.site = site;
        }

        /// <summary>The file or the list item at a URL relative to the web; throws when there is none.</summary>
        public object GetObject (string strUrl)
        {
            string url = strUrl.StartsWith ("/") ? strUrl.Substring (1) : strUrl;

            foreach (XElement element in site.Element.Elements ()) {
                if ((string) element.Attribute ("url") == url)
                    return element.Name == "file" ? (object) new SPFile (element) : new SPListItem (null);
            }

            throw new FileNotFoundException ("The site holds nothing at " + strUrl);
        }

        /// <summary>Releases the web.</summary>
        public void Dispose ()
        {
        }
    }

    /// <summary>A file of the farm.</summary>
    public class SPFile
    {
        private readonly XElement element;

        internal SPFile (XElement element)
        {
            this.element = element;
        }

        /// <summary>Whether the file is in the farm.</summary>
        public bool Exists
        {
            get { return null != element.Parent; }
        }

        /// <summary>The property bag of the file.</summary>
        public Hashtable Properties
        {
            get { return new Hashtable (element.Elements ("property").ToDictionary (p => (string) p.Attribute ("name"), p => (string) p.Attribute ("value"))); }
        }

        /// <summary>The list item of the file.</summary>
        public SPListItem Item
        {
            get { return new SPListItem (this); }
        }
    }

    /// <summary>A list item; it has no fields here.</summary>
    public class SPListItem
    {
        internal SPListItem (SPFile file)
        {
            File = file;
        }

        /// <summary>The file of the item, or null for an item that has none.</summary>
        public SPFile File { get; private set; }

        /// <summary>The fields of the item.</summary>
        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection (); }
        }

        /// <summary>The value of a field; the item has none.</summary>
        public object this [Guid fieldId]
        {
            get { throw new ArgumentException ("The item has no field " + fieldId); }
        }
    }

    /// <summary>A field of a list item.</summary>
    public class SPField
    {
        /// <summary>The display name of the field.</summary>
        public string Title { get; internal set; }

        /// <summary>The identifier of the field.</summary>
        public Guid Id { get; internal set; }
    }

    /// <summary>The fields of a list item.</summary>
    public class SPFieldCollection : Collection<SPField>
    {
    }

    /// <summary>The context of the current request.</summary>
    public class SPContext
    {
        /// <summary>The context of the current request.</summary>
        public static SPContext Current
        {
            get { return new SPContext (); }
        }

        /// <summary>The site collection that holds the current request's URL.</summary>
        public SPSite Site
        {
            get { return new SPSite (HttpContext.Current.Request.Url.AbsoluteUri); }
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>The base of an application page.</summary>
    public class LayoutsPageBase : Page
    {
    }

    /// <summary>A grid view.</summary>
    public class SPGridView : GridView
    {
    }
}

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The content service of the farm.</summary>
    public class SPWebService
    {
        /// <summary>The content service of the farm.</summary>
        public static SPWebService ContentService
        {
            get { return new SPWebService (); }
        }

        /// <summary>The web applications of the farm.</summary>
        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection (Farm.Root.Elements ("webApplication").Select (e => new SPWebApplication (e)).ToList ()); }
        }
    }

    /// <summary>The web applications of the farm.</summary>
    public class SPWebApplicationCollection : ReadOnlyCollection<SPWebApplication>
    {
        internal SPWebApplicationCollection (IList<SPWebApplication> webApplications) : base (webApplications)
        {
        }
    }

    /// <summary>A web application of the farm.</summary>
    public class SPWebApplication
    {
        private readonly XElement element;

        internal SPWebApplication (XElement element)
        {
            this.element = element;
        }

        /// <summary>The site collections of the web application.</summary>
        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection (element); }
        }
    }

    /// <summary>The site collections of a web application; each enumeration opens new SPSite objects.</summary>
    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly XElement element;

        internal SPSiteCollection (XElement element)
        {
            this.element = element;
        }

        /// <summary>Opens each site collection in turn.</summary>
        public IEnumerator<SPSite> GetEnumerator ()
        {
            return element.Elements ("site").Select (site => new SPSite ((string) site.Attribute ("url"))).GetEnumerator ();
        }

        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator ();
        }
    }
}

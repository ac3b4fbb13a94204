/*
 * Runs the pages end to end over HTTP. A class fixture starts Host.exe under mono on a free
 * loopback port. It points the host at a temporary copy of the sample farm whose site URLs are
 * rewritten to that port. The tests GET or POST the layout pages and compare the table rows that
 * Rows flattens. Search first GETs the page to pick up its hidden fields, then posts them back
 * with the term, property and site. The host's standard error is gathered into Log so a test can
 * wait for a logged line.
 */
#region Imports

using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

#endregion

namespace VELNETRA.Search.Utilities.Tests
{
    /// <summary>
    /// Starts the host as the README does, with the sample farm moved to a free port.
    /// </summary>
    public class HostFixture : IDisposable
    {
        public readonly string Site;
        public readonly StringBuilder Log = new StringBuilder ();
        private readonly Process host;
        private readonly string farm = Path.GetTempFileName ();

        public HostFixture ()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so the host
            // can bind that port.
            TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
            probe.Start ();
            int port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop ();

            // The folder three levels above the test assembly's folder, where stubs/farm.xml and
            // web/bin/Host.exe are expected.
            string root = Path.GetFullPath (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "../../.."));
            Site = "http://localhost:" + port;
            File.WriteAllText (farm, File.ReadAllText (Path.Combine (root, "stubs/farm.xml")).Replace ("http://localhost:8080", Site));

            host = Process.Start (new ProcessStartInfo ("mono", string.Format ("\"{0}\" {1} \"{2}\"", Path.Combine (root, "web/bin/Host.exe"), port, farm)) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            // The handler runs on another thread, so every read and write of Log takes its lock.
            host.ErrorDataReceived += (sender, e) => { lock (Log) Log.AppendLine (e.Data); };
            host.BeginErrorReadLine ();
            // This waits for the host's first line, which it prints only after the listener has
            // started, so later requests find the port open.
            host.StandardOutput.ReadLine ();
        }

        public void Dispose ()
        {
            host.Kill ();
            File.Delete (farm);
        }
    }

    public class PagesTests : IClassFixture<HostFixture>
    {
        #region Helpers

        private readonly HostFixture host;

        public PagesTests (HostFixture host)
        {
            this.host = host;
        }

        private string Get (string page)
        {
            using (WebClient client = new WebClient ()) {
                return client.DownloadString (host.Site + "/_layouts/" + page);
            }
        }

        private string Search (string term, string site)
        {
            NameValueCollection form = new NameValueCollection ();

            // This copies each hidden input whose name starts with two underscores, such as
            // __VIEWSTATE. Values are HTML-decoded because the page renders them inside
            // attributes.
            foreach (Match hidden in Regex.Matches (Get ("SearchContentByProperty.aspx"), "name=\"(__\\w+)\" id=\"\\w+\" value=\"(.*?)\"")) {
                form [hidden.Groups [1].Value] = WebUtility.HtmlDecode (hidden.Groups [2].Value);
            }
            form ["__EVENTTARGET"] = string.Empty;
            form ["SearchFieldTextBox"] = term;
            form ["AllManagedPropertiesDropDown"] = "Title";
            form ["AllSitesDropDown"] = site;
            // Posting the button's name with its value lets the page treat the postback as a click
            // on DoSearchButton.
            form ["DoSearchButton"] = "Search";

            using (WebClient client = new WebClient ()) {
                return Encoding.UTF8.GetString (client.UploadValues (host.Site + "/_layouts/SearchContentByProperty.aspx", form));
            }
        }

        private static string[] Rows (string html)
        {
            // Only rows whose first cell is a td are matched, so header rows drop out. For
            // example, <tr><td>Title</td><td>True</td></tr> becomes Title|True|.
            return Regex.Matches (html, "<tr>\\s*(<td>.*?)</tr>", RegexOptions.Singleline).Cast<Match> ()
                .Select (row => WebUtility.HtmlDecode (Regex.Replace (row.Groups [1].Value, "\\s*<td>(.*?)</td>\\s*", "$1|")))
                .ToArray ();
        }

        #endregion

        #region DisplayAllKnownPropertiesForContent

        [Fact]
        public void FilePropertyBagShowsOneRowPerProperty ()
        {
            // The same rows are expected whether or not the file URL carries a query string.
            foreach (string query in new[] { "", "?v=1" }) {
                string html = Get ("DisplayAllKnownPropertiesForContent.aspx?Url=" + Uri.EscapeDataString (host.Site + "/Docs/budget-2026.xlsx" + query));

                // The rows are sorted first, so the order of the property bag does not matter.
                Assert.Equal (new[] { "Author|Ann Lee|", "Title|Budget 2026|", "vti_filesize|18234|" }, Rows (html).OrderBy (row => row, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void NoFileAtUrlShowsNoRowsAndAUrlOutsideEverySiteFails ()
        {
            // Replace turns the =/ forms into absolute URLs on Site. The list item URL, the
            // missing file and the empty or absent Url are each expected to render no rows.
            foreach (string query in new[] { "", "?Url=", "?Url=http%3A%2F%2Flocalhost%2Fa%20b", "?Url=/Lists/Tasks/1_.000", "?Url=/Docs/none.docx" }) {
                Assert.Empty (Rows (Get ("DisplayAllKnownPropertiesForContent.aspx" + query.Replace ("=/", "=" + host.Site + "/"))));
            }

            // No site collection's URL prefixes this one, and the page is expected to fail with
            // status 500.
            WebException error = Assert.Throws<WebException> (() => Get ("DisplayAllKnownPropertiesForContent.aspx?Url=http://elsewhere/a.docx"));
            Assert.Equal (HttpStatusCode.InternalServerError, ((HttpWebResponse) error.Response).StatusCode);
        }

        #endregion

        #region DisplayHiddenAttributesOfSearchMetadata

        [Fact]
        public void ReportedManagedPropertiesShowTheirSettingsAndCounts ()
        {
            string[] rows = Rows (Get ("DisplayHiddenAttributesOfSearchMetadata.aspx"));

            // The > 3 cell is a count that reached the farm's document limit, so it is only a
            // lower bound.
            Assert.Equal (new[] { "Title|True|True|String|80|> 3|2|", "Author|True|True|String|10|2|1|", "Size|False|True|Int64|0|1|1|" }, rows);
        }

        [Fact]
        public void UnmanagedPropertyIsLeftOutAndLogged ()
        {
            Assert.DoesNotContain (Rows (Get ("DisplayHiddenAttributesOfSearchMetadata.aspx")), row => row.StartsWith ("Rank|"));
            // The host logs on standard error, which arrives asynchronously, so SpinUntil polls
            // Log for up to 5000 ms.
            Assert.True (SpinWait.SpinUntil (() => { lock (host.Log) return host.Log.ToString ().Contains ("Error creating row with name: Rank"); }, 5000));
        }

        #endregion

        #region SearchContentByProperty

        [Fact]
        public void SearchFindsTheMatchingFilesOfTheChosenSiteOnly ()
        {
            Assert.Equal (new[] { "Budget 2026|" + host.Site + "/Docs/budget-2026.xlsx|", "Budget 2025 draft|" + host.Site + "/Docs/budget-2025.xlsx|" }, Rows (Search ("budget", host.Site)));
            // The upper-case term still matches because the match ignores case. Only files of the
            // chosen site collection are returned.
            Assert.Equal (new[] { "HR budget 2026|" + host.Site + "/sites/hr/Docs/budget.xlsx|" }, Rows (Search ("BUDGET", host.Site + "/sites/hr")));
        }

        [Fact]
        public void SearchSelectsThePropertyAndNeedsEveryWordOfTheTerm ()
        {
            Assert.Contains ("<option selected=\"selected\" value=\"Author\">", Get ("SearchContentByProperty.aspx?Property=Author"));
            // The apostrophe has to survive quoting inside the full-text query.
            Assert.Equal (new[] { "Minutes by O'Neil|" + host.Site + "/Docs/minutes.docx|" }, Rows (Search ("o'neil", host.Site)));
            // The words may come in any order, and every word must appear.
            Assert.Equal (new[] { "Budget 2026|" + host.Site + "/Docs/budget-2026.xlsx|" }, Rows (Search ("2026 budget", host.Site)));
            // An empty term is expected to render no results table at all.
            Assert.DoesNotContain ("<table", Search (string.Empty, host.Site));
        }

        #endregion
    }
}

// Stand-in for SharePoint's web front end, not SharePoint: a small web server that hands each
// request for web/ to ASP.NET, with the farm file that the SharePoint stand-in reads.

#region Imports

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

#endregion

namespace StandIn.Host
{
    /// <summary>The web server; an instance runs in ASP.NET's application domain and serves requests there.</summary>
    public class Program : MarshalByRefObject
    {
        #region Start

        /// <summary>Serves web/ on http://localhost:PORT/ with the farm file: Host.exe [PORT, 8080] [farm file, stubs/farm.xml].</summary>
        public static void Main (string[] args)
        {
            string port = args.Length > 0 ? args [0] : "8080";
            string web = Path.GetDirectoryName (Path.GetDirectoryName (typeof (Program).Assembly.Location));
            HttpListener listener = new HttpListener ();

            Environment.SetEnvironmentVariable ("SHAREPOINT_FARM", Path.GetFullPath (args.Length > 1 ? args [1] : "stubs/farm.xml"));
            Program application = (Program) ApplicationHost.CreateApplicationHost (typeof (Program), "/", web);

            listener.Prefixes.Add ("http://localhost:" + port + "/");
            listener.Start ();
            Console.WriteLine ("Serving {0} on http://localhost:{1}/", web, port);

            while (true) {
                Serve (application, listener.GetContext ());
            }
        }

        private static void Serve (Program application, HttpListenerContext context)
        {
            try {
                HttpListenerRequest request = context.Request;
                MemoryStream body = new MemoryStream ();
                int status;
                string[] responseHeaders;

                request.InputStream.CopyTo (body);

                byte[] output = application.Process (request.HttpMethod, request.RawUrl,
                    request.Headers.AllKeys.SelectMany (name => new[] { name, request.Headers [name] }).ToArray (),
                    body.ToArray (), out status, out responseHeaders);

                context.Response.StatusCode = status;
                // The listener writes the body chunked, so ASP.NET's Content-Length is left out.
                for (int i = 0; i < responseHeaders.Length; i += 2) {
                    if (responseHeaders [i] != "Content-Length")
                        context.Response.AddHeader (responseHeaders [i], responseHeaders [i + 1]);
                }
                context.Response.OutputStream.Write (output, 0, output.Length);
            } catch (Exception e) {
                Console.Error.WriteLine (e);
            }

            context.Response.Close ();
        }

        #endregion

        #region Application Domain

        /// <summary>Runs one request through ASP.NET and gives back its status, headers and body.</summary>
        public byte[] Process (string verb, string rawUrl, string[] headers, byte[] body, out int status, out string[] responseHeaders)
        {
            WorkerRequest request = new WorkerRequest (verb, rawUrl, headers, body);

            HttpRuntime.ProcessRequest (request);
            request.Done.WaitOne ();

            status = request.Status;
            responseHeaders = request.ResponseHeaders.ToArray ();
            return request.Output.ToArray ();
        }

        /// <summary>Keeps the application domain's object for as long as the host runs.</summary>
        public override object InitializeLifetimeService ()
        {
            return null;
        }

        #endregion
    }

    /// <summary>One request as the browser sent it, and the response that ASP.NET writes.</summary>
    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly string verb;
        private readonly string rawUrl;
        private readonly string[] headers;
        private readonly byte[] body;
        private readonly Uri host;
        private readonly string path;

        internal readonly ManualResetEvent Done = new ManualResetEvent (false);
        internal readonly MemoryStream Output = new MemoryStream ();
        internal readonly List<string> ResponseHeaders = new List<string> ();
        internal int Status = 200;

        internal WorkerRequest (string verb, string rawUrl, string[] headers, byte[] body)
            : base (string.Empty, rawUrl.Contains ("?") ? rawUrl.Substring (rawUrl.IndexOf ('?') + 1) : null, TextWriter.Null)
        {
            path = Uri.UnescapeDataString (rawUrl.Split ('?') [0]);
            this.verb = verb;
            this.rawUrl = rawUrl;
            this.headers = headers;
            this.body = body;
            host = new Uri ("http://" + GetUnknownRequestHeader ("Host"));
        }

        public override string GetHttpVerbName () { return verb; }
        public override string GetRawUrl () { return rawUrl; }
        public override string GetFilePath () { return path; }
        public override string GetPathInfo () { return string.Empty; }
        public override string GetServerName () { return host.Host; }
        public override int GetLocalPort () { return host.Port; }
        public override byte[] GetPreloadedEntityBody () { return body; }
        /// <summary>
        /// ASP.NET takes the whole body from GetPreloadedEntityBody in one piece, because Serve
        /// copied it before the request began; HttpWorkerRequest by default returns null there and
        /// false here.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded () { return true; }
        public override string GetKnownRequestHeader (int index) { return GetUnknownRequestHeader (GetKnownRequestHeaderName (index)); }
        public override void SendStatus (int statusCode, string statusDescription) { Status = statusCode; }
        public override void SendKnownResponseHeader (int index, string value) { SendUnknownResponseHeader (GetKnownResponseHeaderName (index), value); }
        public override void SendUnknownResponseHeader (string name, string value) { ResponseHeaders.AddRange (new[] { name, value }); }
        public override void SendResponseFromMemory (byte[] data, int length) { Output.Write (data, 0, length); }
        public override void EndOfRequest () { Done.Set (); }

        public override string GetUnknownRequestHeader (string name)
        {
            for (int i = 0; i < headers.Length; i += 2) {
                if (string.Equals (headers [i], name, StringComparison.OrdinalIgnoreCase))
                    return headers [i + 1];
            }
            return null;
        }
    }
}

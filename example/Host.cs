// The example's host: SharePoint would put the web part on a page and serve it. This hosts the
// site's folder as an ASP.NET application and serves it over HTTP on 127.0.0.1, at the port given
// as the first argument or in BRITELIX_PORT (8080 when neither is set).
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace BriteLix.Example
{
    /// <summary>
    /// Host derives from MarshalByRefObject because ApplicationHost.CreateApplicationHost makes the
    /// instance in a new application domain and hands back a proxy, so every Process call made by
    /// Main crosses into the site's domain.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        static void Main(string[] args)
        {
            // A first argument wins over BRITELIX_PORT, and "8080" is used only when both are
            // missing.
            string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BRITELIX_PORT") ?? "8080";
            // The site is the parent of the folder holding this assembly: for site/bin/Host.exe
            // the first GetDirectoryName gives site/bin and the second gives site.
            string site = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Host).Assembly.Location));
            // From here on, ASP.NET compiles and runs the pages in the new domain with site as the
            // application's physical root and "/" as its virtual root.
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving http://127.0.0.1:" + port + "/Default.aspx");
            // The loop never exits, and it serves one request at a time because each GetContext
            // waits until the previous response is closed.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                // The whole request body is buffered first, because Request hands ASP.NET the
                // entire body as preloaded.
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                byte[] reply = host.Process(context.Request.HttpMethod, context.Request.Url,
                                            context.Request.ContentType, body.ToArray(), out int status, out string type);
                context.Response.StatusCode = status;
                // The listener's default content type is left alone when ASP.NET sent no
                // Content-Type header.
                if (type != null) context.Response.ContentType = type;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// A null lease keeps the remote Host alive for the life of its domain; otherwise the proxy
        /// would stop working once its default lease ran out between requests.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        // Runs one request through ASP.NET in the site's application domain and returns its body.
        public byte[] Process(string verb, Uri url, string contentType, byte[] body, out int status, out string type)
        {
            // Process depends on EndOfRequest: HttpRuntime.ProcessRequest can return before the
            // page has finished, so Status, ResponseType and Output are read only after the Done
            // event is set.
            Request request = new Request(url, verb, contentType, body);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            status = request.Status;
            type = request.ResponseType;
            return request.Output.ToArray();
        }

        class Request : SimpleWorkerRequest
        {
            readonly Uri url;
            readonly string verb, contentType;
            readonly byte[] body;
            internal readonly MemoryStream Output = new MemoryStream();
            internal readonly ManualResetEvent Done = new ManualResetEvent(false);
            internal int Status = 200;
            internal string ResponseType;

            /// <summary>
            /// The base worker request gets an empty page and the query without its leading '?'
            /// (for "?a=1&amp;b=2", "a=1&amp;b=2"). TextWriter.Null is passed because all output
            /// arrives through the Send overrides below.
            /// </summary>
            public Request(Uri url, string verb, string contentType, byte[] body) : base("", url.Query.TrimStart('?'), TextWriter.Null)
            {
                this.url = url;
                this.verb = verb;
                this.contentType = contentType;
                this.body = body;
            }

            public override string GetHttpVerbName() => verb;

            /// <summary>
            /// The path is unescaped, so "/My%20Page.aspx" reaches ASP.NET as "/My Page.aspx", and
            /// GetFilePath returns the same value.
            /// </summary>
            public override string GetUriPath() => Uri.UnescapeDataString(url.AbsolutePath);

            public override string GetFilePath() => GetUriPath();

            /// <summary>
            /// There is never extra path info: the whole path counts as the file path.
            /// </summary>
            public override string GetPathInfo() => "";

            public override string GetServerName() => url.Host;

            public override int GetLocalPort() => url.Port;

            /// <summary>
            /// Only Content-Type and Content-Length come from this request. For a 12-byte body,
            /// Content-Length is "12", and every other known header falls back to the base class.
            /// </summary>
            public override string GetKnownRequestHeader(int index) =>
                index == HeaderContentType ? contentType : index == HeaderContentLength ? body.Length.ToString() : base.GetKnownRequestHeader(index);

            public override byte[] GetPreloadedEntityBody() => body;

            /// <summary>
            /// Declaring the body fully preloaded means ASP.NET takes it from
            /// GetPreloadedEntityBody and never asks to read more.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() => true;

            /// <summary>
            /// Only the code is kept and the description is dropped; Status stays at 200 if ASP.NET
            /// never sends a status.
            /// </summary>
            public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;

            public override void SendKnownResponseHeader(int index, string value)
            {
                // Only Content-Type is recorded, and every other known response header is dropped.
                if (index == HeaderContentType) ResponseType = value;
            }

            public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);

            /// <summary>
            /// The file is read whole and then only the requested slice, from offset for length
            /// bytes, is copied; both are cast to int.
            /// </summary>
            public override void SendResponseFromFile(string filename, long offset, long length) =>
                Output.Write(File.ReadAllBytes(filename), (int)offset, (int)length);

            /// <summary>
            /// Releases the wait in Process.
            /// </summary>
            public override void EndOfRequest() => Done.Set();
        }
    }
}

// Stand-in for the web server that runs SharePoint's pages (IIS): serves one site folder on 127.0.0.1 through
// ASP.NET's ApplicationHost, GET and POST, one request at a time. Usage: WebHost.exe [siteFolder] [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string site = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
            AppHost host = AppHost.Create(site);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + site + " on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    List<string> headers = new List<string>();
                    foreach (string name in context.Request.Headers) headers.Add(name + ": " + context.Request.Headers[name]);
                    AppResponse response = host.Process(context.Request.HttpMethod, context.Request.RawUrl, headers.ToArray(), body.ToArray(), port);
                    context.Response.StatusCode = response.Status;
                    foreach (string[] header in response.Headers)
                    {
                        if (header[0] == "Content-Type") context.Response.ContentType = header[1];
                        else if (header[0] == "Location") context.Response.RedirectLocation = header[1];
                        else if (header[0] != "Content-Length" && header[0] != "Transfer-Encoding") context.Response.AddHeader(header[0], header[1]);
                    }
                    context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }
    }

    [Serializable]
    public class AppResponse
    {
        public int Status;
        public List<string[]> Headers = new List<string[]>();
        public byte[] Body;

        public string Text { get { return Encoding.UTF8.GetString(Body); } }
    }

    // Runs in the site's ASP.NET application domain.
    public class AppHost : MarshalByRefObject
    {
        public static AppHost Create(string siteFolder)
        {
            return (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), "/", siteFolder);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public AppResponse Process(string method, string rawUrl, string[] headers, byte[] body, int port)
        {
            WorkerRequest request = new WorkerRequest(method, rawUrl, headers, body, port);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            request.Response.Body = request.Output.ToArray();
            return request.Response;
        }
    }

    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly string method;
        private readonly string path;
        private readonly string query;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly byte[] body;
        private readonly int port;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public readonly MemoryStream Output = new MemoryStream();
        public readonly AppResponse Response = new AppResponse { Status = 200 };

        // A folder's URL serves its Default.aspx.
        public WorkerRequest(string method, string rawUrl, string[] headers, byte[] body, int port)
            : base(Page(rawUrl), Query(rawUrl), TextWriter.Null)
        {
            this.method = method;
            this.path = "/" + Page(rawUrl);
            this.query = Query(rawUrl);
            this.body = body ?? new byte[0];
            this.port = port;
            foreach (string header in headers)
            {
                int colon = header.IndexOf(':');
                this.headers[header.Substring(0, colon)] = header.Substring(colon + 1).Trim();
            }
        }

        private static string Page(string rawUrl)
        {
            string path = Uri.UnescapeDataString(rawUrl.Split('?')[0]).TrimStart('/');
            return path == "" || path.EndsWith("/") ? path + "Default.aspx" : path;
        }

        private static string Query(string rawUrl)
        {
            int q = rawUrl.IndexOf('?');
            return q < 0 ? "" : rawUrl.Substring(q + 1);
        }

        public override string GetHttpVerbName() { return method; }
        public override string GetUriPath() { return path; }
        public override string GetFilePath() { return path; }
        public override string GetRawUrl() { return query == "" ? path : path + "?" + query; }
        public override string GetServerName() { return "127.0.0.1"; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return port; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }

        public override string GetKnownRequestHeader(int index)
        {
            string value;
            return headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
        }

        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return headers.TryGetValue(name, out value) ? value : null;
        }

        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        /// <summary>
        /// Only the code is kept and the description is dropped, so HttpListener sends its own
        /// default reason phrase instead of the one ASP.NET gave.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { Response.Status = statusCode; }

        public override void SendKnownResponseHeader(int index, string value)
        {
            Response.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Response.Headers.Add(new[] { name, value });
        }

        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            byte[] data = File.ReadAllBytes(filename);
            Output.Write(data, (int)offset, (int)(length < 0 ? data.Length - offset : length));
        }

        public override void EndOfRequest()
        {
            Done.Set();
        }
    }
}

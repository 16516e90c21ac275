using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Xunit;

// One site domain and one |DataDirectory| serve all tests, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs code and pages inside the site's own ASP.NET application domain (Site/ as the application root),
/// each test on a database file of its own.
/// </summary>
public class SiteHost : MarshalByRefObject
{
    public static readonly string SiteDir = FindSite();
    private static SiteHost shared;

    public static SiteHost Get()
    {
        if (shared == null)
        {
            string bin = Path.Combine(SiteDir, "bin");
            string self = typeof(SiteHost).Assembly.Location;
            File.Copy(self, Path.Combine(bin, Path.GetFileName(self)), true);
            shared = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", SiteDir);
        }
        return shared;
    }

    public override object InitializeLifetimeService()
    {
        return null;
    }

    private static string FindSite()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "Site", "App_Data")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        }
        return Path.Combine(dir, "Site");
    }

    /// <summary>
    /// Runs f (a lambda that captures nothing) in the site's domain, with an HttpContext for page (MapPath,
    /// Request) and |DataDirectory| on a new empty folder, so that the first connection makes a new database.
    /// </summary>
    public T Run<T>(Func<T> f, string page = "Default.aspx", string query = "")
    {
        string dir = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        AppDomain.CurrentDomain.SetData("DataDirectory", dir);
        HttpContext.Current = new HttpContext(new SimpleWorkerRequest(page, query, new StringWriter()));
        try
        {
            return f();
        }
        finally
        {
            HttpContext.Current = null;
        }
    }

    /// <summary>Runs SQL statements through the program's DataBase; a failing one throws.</summary>
    public static void Exec(params string[] statements)
    {
        DataBase db = new DataBase();
        foreach (string sql in statements)
        {
            string error = db.ExecuteUpdate(sql);
            if (error != "")
            {
                throw new InvalidOperationException(error + " in: " + sql);
            }
        }
    }

    /// <summary>Runs a page of the site through ASP.NET and gives back what it wrote.</summary>
    public string Page(string page, string query = "", string body = null, string contentType = null, Dictionary<string, string> headers = null)
    {
        StringWriter writer = new StringWriter();
        HttpRuntime.ProcessRequest(new Request(page, query, writer, body, contentType, headers ?? new Dictionary<string, string>()));
        return writer.ToString();
    }

    private class Request : SimpleWorkerRequest
    {
        private readonly byte[] body;
        private readonly string contentType;
        private readonly Dictionary<string, string> headers;

        public Request(string page, string query, TextWriter output, string body, string contentType, Dictionary<string, string> headers)
            : base(page, query, output)
        {
            this.body = body == null ? null : Encoding.UTF8.GetBytes(body);
            this.contentType = contentType;
            this.headers = headers;
        }

        public override string GetHttpVerbName()
        {
            return body == null ? "GET" : "POST";
        }

        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentLength && body != null) return body.Length.ToString();
            if (index == HeaderContentType && contentType != null) return contentType;
            string name = GetKnownRequestHeaderName(index);
            return headers.ContainsKey(name) ? headers[name] : base.GetKnownRequestHeader(index);
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> list = new List<string[]>();
            foreach (KeyValuePair<string, string> h in headers)
            {
                if (GetKnownRequestHeaderIndex(h.Key) < 0) list.Add(new[] { h.Key, h.Value });
            }
            return list.ToArray();
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return body;
        }

        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }

        public override int GetTotalEntityBodyLength()
        {
            return body == null ? 0 : body.Length;
        }

        public override int GetPreloadedEntityBodyLength()
        {
            return body == null ? 0 : body.Length;
        }
    }
}

/*
 * Builds a throwaway ASP.NET site in a temp folder from the example folder and serves requests to
 * it inside a separate hosting app domain. Site writes the page with patched attributes,
 * web.config with filled appSettings, the SharePoint.xml data and the assemblies in bin. The first
 * Get creates the Host, later calls reuse it, and Status reads the code of the last request. Host
 * runs each request through HttpRuntime and waits for the runtime to end it before returning the
 * response text. Click turns a fetched page into a postback form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace TelvoTor.Tests
{
    // A copy of example/ hosted in an ASP.NET app domain of its own, with the part's attributes,
    // appSettings and content changed as a test needs them.
    public class Site
    {
        /// <summary>
        /// A GUID in the name gives each Site its own folder, so sites never share files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "telvotor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null until the first Get, so Status can only be read after a Get.
        /// </summary>
        Host host;

        // Mono watches each hosted app's files with inotify instances that it never gives back, and
        // the tests host more apps than the user's inotify limit (128): the watchers are switched off.
        static Site()
        {
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
        }

        public Site(string attributes = "", params string[] appSettings)
        {
            string example = Path.Combine(Root, "example");
            Directory.CreateDirectory(Path.Combine(Dir, "bin"));
            Directory.CreateDirectory(Path.Combine(Dir, "App_Data"));
            File.Copy(Path.Combine(example, "App_Data", "SharePoint.xml"), Path.Combine(Dir, "App_Data", "SharePoint.xml"));
            Page("Default.aspx", attributes);
            string config = File.ReadAllText(Path.Combine(example, "web.config"));
            // appSettings come as key, value pairs, so their count must be even. Only keys whose
            // value is empty in web.config are filled: ("Mode", "x") turns key="Mode" value=""
            // into value="x". A missing key leaves the config unchanged.
            for (int i = 0; i < appSettings.Length; i += 2)
                config = config.Replace("key=\"" + appSettings[i] + "\" value=\"\"", "key=\"" + appSettings[i] + "\" value=\"" + appSettings[i + 1] + "\"");
            File.WriteAllText(Path.Combine(Dir, "web.config"), config);
            // The test assembly goes to bin too, because the Host type must load from the new
            // domain's bin.
            foreach (string dll in new[] { "TelvoTor.dll", "Microsoft.SharePoint.dll", "TelvoTor.Tests.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll), Path.Combine(Dir, "bin", dll));
        }

        static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Climbs from the base directory until a folder holding example is found. Trimming
                // '/' keeps GetDirectoryName from only dropping a trailing slash.
                while (!Directory.Exists(Path.Combine(dir, "example")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        // Writes a copy of the example page, with the part's attributes changed ("Name='value' ...").
        public void Page(string path, string attributes)
        {
            string page = File.ReadAllText(Path.Combine(Root, "example", "Default.aspx"));
            // "Title='Blog'" replaces every existing ` Title="..."` in the page, or else is
            // inserted right after "<blog:SelneTor ". Values cannot contain a single quote.
            foreach (Match m in Regex.Matches(attributes, "(\\w+)='([^']*)'"))
            {
                string attribute = m.Groups[1].Value + "=\"" + m.Groups[2].Value + "\"";
                string current = " " + m.Groups[1].Value + "=\"[^\"]*\"";
                page = Regex.IsMatch(page, current) ? Regex.Replace(page, current, " " + attribute) : page.Replace("<blog:SelneTor ", "<blog:SelneTor " + attribute + " ");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, path)));
            File.WriteAllText(Path.Combine(Dir, path), page);
        }

        public void Content(Action<XElement> change)
        {
            string file = Path.Combine(Dir, "App_Data", "SharePoint.xml");
            XDocument doc = XDocument.Load(file);
            change(doc.Root);
            doc.Save(file);
            // Moving the write time a second ahead makes it differ from the last one, even when
            // two saves fall within the same second.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(1));
        }

        public int Status { get { return host.Status; } }

        public string Get(string path = "Default.aspx", string query = "", string form = null)
        {
            if (host == null)
                host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Dir);
            return host.Get(path, query, form);
        }

        // Posts the page back with its hidden fields, as a click on the named link button does.
        public string Click(string page, string target)
        {
            // Expects type, name and value in that order in each hidden input. The event fields
            // are dropped so they appear only once, at the end. Values are HTML-decoded from
            // markup, then URL-encoded for the body.
            var fields = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\"[^>]*value=\"([^\"]*)\"")
                .Cast<Match>().Where(m => m.Groups[1].Value != "__EVENTTARGET" && m.Groups[1].Value != "__EVENTARGUMENT")
                .Select(m => m.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(m.Groups[2].Value)));
            return Get("Default.aspx", "", string.Join("&", fields) + "&__EVENTTARGET=" + HttpUtility.UrlEncode(target) + "&__EVENTARGUMENT=");
        }
    }

    public class Host : MarshalByRefObject
    {
        /// <summary>
        /// Copied from the Request after each Get, so it is read through the proxy.
        /// </summary>
        public int Status;

        public string Get(string path, string query, string form)
        {
            StringWriter output = new StringWriter();
            Request request = new Request(path, query, output, form);
            HttpRuntime.ProcessRequest(request);
            // Waits for EndOfRequest for up to 60 seconds; after a timeout, the output may be
            // partial.
            request.Done.WaitOne(TimeSpan.FromSeconds(60));
            Status = request.Status;
            return output.ToString();
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the proxy from expiring while a test sits idle.
            return null;
        }
    }

    class Request : SimpleWorkerRequest
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public int Status;
        readonly byte[] body;
        readonly string page;

        public Request(string page, string query, TextWriter output, string form) : base(page, query, output)
        {
            this.page = page;
            // A null form makes a GET with no body.
            body = form == null ? null : Encoding.ASCII.GetBytes(form);
        }

        // Pages in folders: the whole path is the file's, none of it path info.
        public override string GetUriPath() { return "/" + page; }
        public override string GetFilePath() { return "/" + page; }
        public override string GetPathInfo() { return ""; }
        /// <summary>
        /// "sub/Default.aspx" maps to Dir/sub/Default.aspx.
        /// </summary>
        public override string GetFilePathTranslated() { return Path.Combine(GetAppPathTranslated(), page); }

        public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        /// <summary>
        /// The whole body is preloaded, so the runtime never reads more.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
        public override void EndOfRequest() { base.EndOfRequest(); Done.Set(); }

        public override string GetKnownRequestHeader(int index)
        {
            // These headers are sent only for a POST, so that Request.Form parses the body.
            if (body != null && index == HeaderContentType)
                return "application/x-www-form-urlencoded";
            if (body != null && index == HeaderContentLength)
                return body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }
    }
}

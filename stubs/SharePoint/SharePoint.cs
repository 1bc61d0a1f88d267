// Stand-in for SharePoint's object model (assembly Microsoft.SharePoint): SharePoint can't run here,
// so this holds only the members that the web part calls. Its content database is the XML file
// App_Data/SharePoint.xml of the hosting site: the farm's build version, site collections, webs
// with their blog post lists, and the site collection's users (see README).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    // The content database: reloaded when the file changes. Dates are written as days from now
    // ("-2.5"), so the content keeps its meaning on any day.
    internal static class Content
    {
        static XDocument doc;
        static DateTime stamp, loaded;

        public static XElement Farm
        {
            get
            {
                string path = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "SharePoint.xml");
                lock (typeof(Content))
                {
                    if (doc == null || File.GetLastWriteTimeUtc(path) != stamp)
                    {
                        stamp = File.GetLastWriteTimeUtc(path);
                        doc = XDocument.Load(path);
                        loaded = DateTime.Now;
                    }
                    return doc.Root;
                }
            }
        }

        public static string Date(string daysFromNow)
        {
            return loaded.AddDays(double.Parse(daysFromNow, CultureInfo.InvariantCulture)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static Guid Id(XElement element)
        {
            string key = string.Join("/", element.AncestorsAndSelf().Select(e => (string)e.Attribute("Url") ?? (string)e.Attribute("Title")));
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key)));
        }
    }

    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        // The site collection and web that hold the requested page.
        public static SPContext Current
        {
            get
            {
                Uri url = HttpContext.Current.Request.Url;
                SPSite site = new SPSite(url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.GetDirectory(url.AbsolutePath));
                return new SPContext { Site = site, Web = site.OpenWeb() };
            }
        }
    }

    public sealed class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// Runs the code under the caller's identity; SharePoint runs it with the rights of the
        /// application pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPSite : IDisposable
    {
        internal readonly XElement Element;
        internal readonly string Origin;
        readonly string webPath;

        // Opens the site collection that holds the URL; OpenWeb() then opens the web at that URL.
        public SPSite(string requestUrl)
        {
            Uri uri = new Uri(requestUrl);
            Origin = uri.GetLeftPart(UriPartial.Authority);
            webPath = "/" + uri.AbsolutePath.Trim('/');
            Element = Content.Farm.Elements("Site")
                .Where(s => Under(webPath, (string)s.Attribute("Url")))
                .OrderByDescending(s => ((string)s.Attribute("Url")).Length).FirstOrDefault();
            if (Element == null)
                throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found.");
        }

        static bool Under(string path, string parent)
        {
            return parent == "/" || path == parent || path.StartsWith(parent + "/");
        }

        public string Url
        {
            get { return Origin + ((string)Element.Attribute("Url")).TrimEnd('/'); }
        }

        internal IEnumerable<XElement> Webs
        {
            get { return Element.Descendants("Web"); }
        }

        public SPWeb OpenWeb()
        {
            XElement web = Webs.FirstOrDefault(w => (string)w.Attribute("Url") == webPath);
            if (web == null)
                throw new FileNotFoundException("There is no Web named \"" + webPath + "\".");
            return new SPWeb(this, web);
        }

        public SPWeb OpenWeb(Guid id)
        {
            return new SPWeb(this, Webs.First(w => Content.Id(w) == id));
        }

        /// <summary>
        /// Does nothing here, unlike SharePoint, whose SPSite.Dispose releases the object's
        /// unmanaged resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        readonly XElement element;

        internal SPWeb(SPSite site, XElement element)
        {
            Site = site;
            this.element = element;
        }

        public SPSite Site { get; private set; }

        internal string ServerRelativeUrl
        {
            get { return (string)element.Attribute("Url"); }
        }

        public string Url
        {
            get { return Site.Origin + ServerRelativeUrl.TrimEnd('/'); }
        }

        public string Title
        {
            get { return (string)element.Attribute("Title"); }
        }

        public string SiteLogoUrl
        {
            get { return (string)element.Attribute("Logo"); }
        }

        public uint Language
        {
            get { return (uint?)element.Attribute("Language") ?? 1033; }
        }

        public SPRegionalSettings RegionalSettings
        {
            get { return new SPRegionalSettings { TimeZone = new SPTimeZone((double?)element.Attribute("TimeZone") ?? 0) }; }
        }

        public Dictionary<Guid, SPList> Lists
        {
            get { return element.Elements("List").ToDictionary(l => Content.Id(l), l => new SPList(this, l.Elements("Item"))); }
        }

        public SPList SiteUserInfoList
        {
            get { return new SPList(this, Site.Element.Elements("User")); }
        }

        // Evaluates the query over the blog post lists of the webs in its scope: the Where clause,
        // all in the order of OrderBy.
        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            XElement caml = XElement.Parse("<Query>" + query.Query + "</Query>");
            XElement where = caml.Elements("Where").Elements().FirstOrDefault();
            XElement order = caml.Elements("OrderBy").Elements("FieldRef").FirstOrDefault();
            string template = (string)XElement.Parse(query.Lists).Attribute("ServerTemplate");
            bool wholeSite = (string)XElement.Parse(query.Webs).Attribute("Scope") == "SiteCollection";
            string[] fields = XElement.Parse("<View>" + query.ViewFields + "</View>").Elements().Select(f => (string)f.Attribute("Name")).ToArray();

            DataTable table = new DataTable();
            table.Columns.Add("ListId");
            table.Columns.Add("WebId");
            foreach (string field in fields)
                table.Columns.Add(field);
            var rows = new List<string[]>();
            foreach (XElement web in wholeSite ? Site.Webs : element.DescendantsAndSelf("Web"))
            {
                foreach (XElement list in web.Elements("List").Where(l => template == null || (string)l.Attribute("Template") == template))
                {
                    string[] ids = { Content.Id(list).ToString("B"), Content.Id(web).ToString("B") };
                    rows.AddRange(list.Elements("Item").Where(i => where == null || Matches(where, i))
                        .Select(i => ids.Concat(fields.Select(f => Field(i, f))).ToArray()));
                }
            }
            foreach (string[] row in Ordered(rows, order, fields))
                table.Rows.Add(row);
            return table;
        }

        static IEnumerable<string[]> Ordered(IEnumerable<string[]> rows, XElement order, string[] fields)
        {
            if (order == null)
                return rows;
            int column = Array.IndexOf(fields, (string)order.Attribute("Name")) + 2;
            return (string)order.Attribute("Ascending") == "False"
                ? rows.OrderByDescending(r => r[column], StringComparer.Ordinal)
                : rows.OrderBy(r => r[column], StringComparer.Ordinal);
        }

        /// <summary>
        /// Only And, Or, Eq and Neq are handled, and they compare values as case-insensitive text;
        /// CAML also has Lt, Gt, Contains and others, which throw here.
        /// </summary>
        bool Matches(XElement condition, XElement item)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    return condition.Elements().All(c => Matches(c, item));
                case "Or":
                    return condition.Elements().Any(c => Matches(c, item));
                case "Eq":
                case "Neq":
                    string name = (string)condition.Element("FieldRef").Attribute("Name");
                    string[] values = name == "PostCategory" ? SPListItem.Categories(item) : new[] { Field(item, name) };
                    bool equal = values.Contains(condition.Element("Value").Value, StringComparer.OrdinalIgnoreCase);
                    return equal == (condition.Name.LocalName == "Eq");
                default:
                    throw new ArgumentException("Unsupported query element: " + condition.Name);
            }
        }

        string Field(XElement item, string name)
        {
            switch (name)
            {
                case "Body":
                    return item.Value;
                case "Author":
                    string id = (string)item.Attribute("Author");
                    return id + ";#" + (string)Site.Element.Elements("User").First(u => (string)u.Attribute("ID") == id).Attribute("Name");
                case "PublishedDate":
                case "Created":
                case "Modified":
                    return Content.Date((string)(item.Attribute(name) ?? item.Attribute("PublishedDate")));
                default:
                    return (string)item.Attribute(name) ?? "0";
            }
        }

        public void Dispose()
        {
        }
    }

    public class SPSiteDataQuery
    {
        public string Lists { get; set; }
        public string Webs { get; set; }
        public string Query { get; set; }
        public string ViewFields { get; set; }
    }

    public class SPRegionalSettings
    {
        public SPTimeZone TimeZone { get; internal set; }
    }

    public class SPTimeZone
    {
        readonly double hours;

        internal SPTimeZone(double hours)
        {
            this.hours = hours;
        }

        /// <summary>
        /// Adds a fixed number of hours from the web's TimeZone attribute, with no daylight saving;
        /// SharePoint applies the full rules of the zone.
        /// </summary>
        public DateTime UTCToLocalTime(DateTime date)
        {
            return date.AddHours(hours);
        }
    }

    public enum PAGETYPE
    {
        PAGE_DISPLAYFORM
    }

    public class SPForm
    {
        public string Url { get; internal set; }
    }

    public class SPList
    {
        readonly IEnumerable<XElement> items;

        internal SPList(SPWeb web, IEnumerable<XElement> items)
        {
            ParentWeb = web;
            this.items = items;
        }

        public SPWeb ParentWeb { get; private set; }

        public string ParentWebUrl
        {
            get { return ParentWeb.ServerRelativeUrl; }
        }

        /// <summary>
        /// Every list gets the same display form URL here, while in SharePoint each list has its
        /// own.
        /// </summary>
        public Dictionary<PAGETYPE, SPForm> Forms
        {
            get { return new Dictionary<PAGETYPE, SPForm> { { PAGETYPE.PAGE_DISPLAYFORM, new SPForm { Url = "Lists/Posts/Post.aspx" } } }; }
        }

        public SPListItemCollection Items
        {
            get
            {
                SPListItemCollection collection = new SPListItemCollection();
                collection.AddRange(items.Select(i => new SPListItem(i)));
                return collection;
            }
        }
    }

    public class SPListItemCollection : List<SPListItem>
    {
        public SPListItem GetItemById(int id)
        {
            SPListItem item = Find(i => i["ID"].ToString() == id.ToString());
            if (item == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }
    }

    public class SPListItem
    {
        readonly XElement element;

        internal SPListItem(XElement element)
        {
            this.element = element;
        }

        internal static string[] Categories(XElement item)
        {
            return ((string)item.Attribute("PostCategory") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public object this[string field]
        {
            // Every field but PostCategory comes back as its attribute text, or null; SharePoint
            // returns typed values, such as DateTime for date fields.
            get
            {
                if (field != "PostCategory")
                    return (string)element.Attribute(field);
                SPFieldLookupValueCollection values = new SPFieldLookupValueCollection();
                values.AddRange(Categories(element).Select(c => new SPFieldLookupValue { LookupValue = c }));
                return values.Count == 0 ? null : values;
            }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(); }
        }
    }

    // The fields of a blog post list: its categories are a lookup field, the others are text.
    public class SPFieldCollection
    {
        /// <summary>
        /// Gives a field for any name; SharePoint throws ArgumentException for a name the list does
        /// not have.
        /// </summary>
        public SPField GetFieldByInternalName(string name)
        {
            return new SPField { Type = name == "PostCategory" ? SPFieldType.Lookup : SPFieldType.Text };
        }
    }

    public class SPField
    {
        public SPFieldType Type { get; internal set; }
    }

    public enum SPFieldType
    {
        Text,
        Lookup
    }

    public class SPFieldLookupValue
    {
        public string LookupValue { get; internal set; }
    }

    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public Version BuildVersion
        {
            get { return new Version((string)Content.Farm.Attribute("BuildVersion")); }
        }
    }

    public class SPWebApplication
    {
        Uri uri;

        public static SPWebApplication Lookup(Uri requestUri)
        {
            return new SPWebApplication { uri = requestUri };
        }

        public IEnumerable<SPSite> Sites
        {
            get { return Content.Farm.Elements("Site").Select(s => new SPSite(uri.GetLeftPart(UriPartial.Authority) + (string)s.Attribute("Url"))).ToList(); }
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>
        /// Ignores the web and returns the machine's local time; SharePoint gives the current time
        /// in the web's regional time zone.
        /// </summary>
        public static DateTime GetServerNow(SPWeb web)
        {
            return DateTime.Now;
        }

        public static string TimeDeltaAsString(DateTime from, DateTime to)
        {
            TimeSpan delta = to - from;
            if (delta.TotalDays >= 1)
                return Ago((int)delta.TotalDays, "day");
            if (delta.TotalHours >= 1)
                return Ago((int)delta.TotalHours, "hour");
            if (delta.TotalMinutes >= 1)
                return Ago((int)delta.TotalMinutes, "minute");
            return "No Date";
        }

        static string Ago(int count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s") + " ago";
        }

        // "$Resources:Name" from the named resource file, in the given language, as the content
        // file holds it; the source itself where it has none.
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            string name = source.Replace("$Resources:", "");
            XElement resource = Content.Farm.Elements("Resource").FirstOrDefault(r => (string)r.Attribute("File") == defaultResourceFile
                && (string)r.Attribute("Name") == name && (uint)r.Attribute("LCID") == language);
            return resource == null ? source : resource.Value;
        }
    }
}

// Namespaces that the web part imports and calls nothing from.
namespace Microsoft.SharePoint.WebControls { internal class Namespace { } }
namespace Microsoft.SharePoint.WebPartPages { internal class Namespace { } }
namespace Microsoft.SharePoint.Security { internal class Namespace { } }

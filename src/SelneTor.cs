/*
 * Renders a SharePoint web part that rolls up posts from blog lists (list server template 301)
 * across one or more site collections into an HTML table, with optional paging, caching, author
 * pictures and per-post metadata. The personalized properties hold the settings that the tool pane
 * edits. CreateChildControls builds the pager link buttons and a hidden page field, and their
 * click handlers run during postback event handling, before rendering, to move pageNbr.
 * OnPreRender stamps an install date on first use. RenderContents checks a license key, queries
 * each site collection, filters and formats each post as an HTML row string, sorts the rows by
 * publish date, and writes everything collected in the instance strings lit and dmp.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Diagnostics;
using System.Collections;
using System.IO;
using System.Configuration;
using System.Web.Security;
using System.Globalization;
using System.Data;
using System.Text.RegularExpressions;

namespace TelvoTor
{
	/// <summary>
	/// Gives the web part class a fixed GUID through the interop GuidAttribute, so the type's
	/// identifier stays the same across builds.
	/// </summary>
	[GuidAttribute("7a3a47d0-35b7-4e9c-97ed-027ad108cc85")]
	public class SelneTor : System.Web.UI.WebControls.WebParts.WebPart
	{
        /// <summary>
        /// Upper bound on the total number of posts shown. RenderContents caps count at this value,
        /// and for explicit or current site collections it stops reading rows from a site
        /// collection once count reaches it.
        /// </summary>
        protected int _NbrItems = 5;

        /// <summary>
        /// Personalizable makes the value persist with the page's personalization data, and
        /// WebBrowsable shows it in the tool pane; every setting below follows the same pattern.
        /// </summary>
        [Personalizable(), WebBrowsable(true),
         WebDisplayName("Nbr. of Blog Post Items"),
         WebDescription("Enter the number of blog post items to be displayed")]
        public int NbrItems
        {
            get { return _NbrItems; }
            set { _NbrItems = value; }
        }
        /// <summary>
        /// Per-blog cap. A row is dropped once this many earlier accepted rows from the same
        /// ParentWebUrl are already in allWebUrls. With 3, the fourth post from one blog is
        /// skipped. Because the comparison only runs after a match, 0 and 1 both allow one post per
        /// blog.
        /// </summary>
        protected int _NbrItemsPerList = 3;

        [WebDescription("Enter the number of posts per Blog to be displayed"),
         WebDisplayName("Nbr. of Posts per Blog"),
        Personalizable(), WebBrowsable(true)]
        public int NbrItemsPerList
        {
            get { return _NbrItemsPerList; }
            set { _NbrItemsPerList = value; }
        }
 
        /// <summary>
        /// Inserted verbatim into the style attribute of the outer AEBlogContainer table.
        /// </summary>
        protected string _BGColor = "";

		[WebDisplayName("Web Part CSS Style"),WebBrowsable(true),
        WebDescription("Enter the optional web part CSS styles"),
		Personalizable()]
		public string BGColor
		{
			get { return _BGColor; }
			set { _BGColor = value; }
		}
 
        /// <summary>
        /// Word limit for post bodies. The tag-stripped body is split on single spaces, and when it
        /// has more words than this value the body is shortened and followed by the detail link.
        /// </summary>
        protected int _More = 30;

        [WebBrowsable(true),
         WebDescription("Limit the number of words displayed"),
         WebDisplayName("Max. nbr. of words displayed"),
         Personalizable()]
        public int More
        {
            get { return _More; }
            set { _More = value; }
        }

		/// <summary>
		/// Link text placed inside the detail anchor that follows a shortened body.
		/// </summary>
		protected string _MoreText = "(read more)";

		[WebDisplayName("Detail Link Text"),Personalizable(), 
         WebDescription("Enter the text to be displayed for the Details link"),WebBrowsable(true)]
		public string MoreText
		{
			get { return _MoreText; }
			set { _MoreText = value; }
		}

		/// <summary>
		/// When true, every tag is removed from the body with a regex and truncation counts plain
		/// words. When false, the HTML is kept and TruncateHtml cuts it while closing any open
		/// tags.
		/// </summary>
		protected bool _SuppressHtml = true;

		[WebDisplayName("Suppress HTML"),
         WebDescription("Suppress the HTML tags in the Blog Post body"),
         WebBrowsable(true),Personalizable()]
		public bool SuppressHtml
		{
			get { return _SuppressHtml; }
			set { _SuppressHtml = value; }
		}

		/// <summary>
		/// Only consulted when embedded-image extraction is off. It takes precedence over
		/// ShowBlogIcon, so the blog icon shows only when this is false.
		/// </summary>
		protected bool _ShowUserPictures = false;
        
        [WebDisplayName("Show Author Pictures"),WebBrowsable(true),
        WebDescription("Show the pictures of the authors"),
         Personalizable()]
		public bool ShowUserPictures
		{
			get { return _ShowUserPictures; }
			set { _ShowUserPictures = value; }
		}

		/// <summary>
		/// Uses the parent web's SiteLogoUrl as the picture. The picture cell is omitted entirely
		/// when the site has no logo URL.
		/// </summary>
		protected bool _ShowBlogIcon = false;

		[WebBrowsable(true),WebDisplayName("Show Blog Icon"),
		WebDescription("Show the Blog site icon instead of the user picture"),
		Personalizable()]
		public bool ShowBlogIcon
		{
			get { return _ShowBlogIcon; }
			set { _ShowBlogIcon = value; }
		}

		/// <summary>
		/// The blog name, author, date, comments and category flags below build the metadata line
		/// under each post, which appears only when Footer is empty or global.
		/// </summary>
		protected bool _ShowBlogName = false;

		[Personalizable(),WebBrowsable(true),
		WebDisplayName("Show Blog Name"),
		WebDescription("Show or hide the Blog name")]
		public bool ShowBlogName
		{
			get { return _ShowBlogName; }
			set { _ShowBlogName = value; }
		}

		protected bool _ShowAuthor = false;
        
        [WebDisplayName("Show Author Name"),WebBrowsable(true),
        Personalizable(),WebDescription("Show or hide the Blog author's name")]
		public bool ShowAuthor
		{
			get { return _ShowAuthor; }
			set { _ShowAuthor = value; }
		}

		/// <summary>
		/// Adds a presence icon before the author name and only has an effect when ShowAuthor is
		/// also true.
		/// </summary>
		protected bool _ShowPresence = false;

		[Personalizable(),WebBrowsable(true),
		 WebDisplayName("Show Presence Icon"),
		 WebDescription("Show or hide the Author's presence icon")]
		public bool ShowPresence
		{
			get { return _ShowPresence; }
			set { _ShowPresence = value; }
		}

		/// <summary>
		/// May carry suffixes parsed in RenderContents: ";size=N" sets the thumbnail width and a
		/// trailing ";embedded" turns on body-image extraction. For example,
		/// "/img/p.png;embedded;size=32" yields the picture "/img/p.png", width "32" and extraction
		/// on.
		/// </summary>
		protected string _DefaultThumbnail = "";

		[WebDisplayName("Default Author Picture"),WebBrowsable(true),Personalizable(),
		WebDescription("Use the default picture if no user picture is available")]
		public string DefaultThumbnail
		{
			get { return _DefaultThumbnail; }
			set { _DefaultThumbnail = value; }
		}

		/// <summary>
		/// Shows the NumComments value of each post with a comments icon; a failure to read it is
		/// only logged to the trace.
		/// </summary>
		protected bool _ShowComments = false;

		[WebBrowsable(true),Personalizable(),
		 WebDisplayName("Display number of comments"),
		 WebDescription("show or hide the number of comments related to the blog entry")]
		public bool ShowComments
		{
			get { return _ShowComments; }
			set { _ShowComments = value; }
		}

		/// <summary>
		/// Reading categories scans the whole post list for the item with the matching ID, once per
		/// shown post.
		/// </summary>
		protected bool _ShowCategory = false;

		[WebBrowsable(true),
		WebDisplayName("Show Blog Category"),
		WebDescription("Show the Blog's category name(s)"),
		Personalizable()]
		public bool ShowCategory
		{
			get { return _ShowCategory; }
			set { _ShowCategory = value; }
		}

		protected bool _ShowDate = true;

		[WebBrowsable(true),
		WebDescription("either display or hide the blog post published Date"),
		WebDisplayName("Show Blog Post Date"),
		Personalizable()]
		public bool ShowDate
		{
			get { return _ShowDate; }
			set { _ShowDate = value; }
		}

		/// <summary>
		/// True shows a relative string from SPUtility.TimeDeltaAsString; false formats the date
		/// with the AEBL_DateFormat app setting, which defaults to "g".
		/// </summary>
		protected bool _ShowTimeDelta = true;

		[WebDisplayName("Display published Date as string"),
		WebDescription("either display the published Date as a date or a string"),
		Personalizable(),WebBrowsable(true)]
		public bool ShowTimeDelta
		{
			get { return _ShowTimeDelta; }
			set { _ShowTimeDelta = value; }
		}
		/// <summary>
		/// A post counts as new when its publish date plus newFlagDays (default 3, overridden by
		/// the AE_NewFlag app setting and then by the newflag option) is today or later.
		/// </summary>
		protected bool _NewFlag = true;

		[WebDisplayName("Show 'New' icon for new posts"),
		WebDescription("display the 'New' icon flag for new blog post entries in the blog post title"),
		Personalizable(),WebBrowsable(true)]
		public bool NewFlag
		{
			get { return _NewFlag; }
			set { _NewFlag = value; }
		}

		/// <summary>
		/// Drops a row only when its ID is 1 and its Created and Modified strings are equal.
		/// </summary>
		protected bool _SuppressDefaultPosts = false;

		[WebDisplayName("Suppress Welcome Posts"),
		WebBrowsable(true),Personalizable(),
		WebDescription("suppress the default Sharepoint 'Welcome to your Blog' posts")]
		public bool SuppressDefaultPosts
		{
			get { return _SuppressDefaultPosts; }
			set { _SuppressDefaultPosts = value; }
		}

		/// <summary>
		/// Semicolon-separated entries, lowercased and trimmed, each compared with the lowercased
		/// ParentWebUrl after prefixing "/". An entry starting with "!" excludes that blog. For
		/// example, "blogs/a" matches the web "/blogs/a".
		/// </summary>
		protected string _IncludeBlogs = "";

		[WebDisplayName("Blogs to be included"),Personalizable(),
		WebDescription("Enter the blogs to be included (leave empty to include all blogs)"),WebBrowsable(true)]
		public string IncludeBlogs
		{
			get { return _IncludeBlogs; }
			set { _IncludeBlogs = value; }
		}

		/// <summary>
		/// Semicolon-separated category names turned into the CAML filter. A "!" prefix turns an
		/// entry into a not-equal test, and a "!" on the first entry switches the combining element
		/// from Or to And.
		/// </summary>
		protected string _Category = "";

		[WebDisplayName("Blog Category"),
		WebBrowsable(true),Personalizable(),
		WebDescription("display only blog posts matching the given blog categories")]
		public string Category
		{
			get { return _Category; }
			set { _Category = value; }
		}

		/// <summary>
		/// Age limit in days measured against the server's DateTime.Today; 0 turns the check off.
		/// </summary>
		protected int _Expires = 0;

		[WebBrowsable(true),
        WebDisplayName("Suppress posts older than (days)"),
		WebDescription("suppress posts older than the specified number of days (enter zero to display all posts)"),
		Personalizable()]
		public int Expires
		{
			get { return _Expires; }
			set { _Expires = value; }
		}

		/// <summary>
		/// Read in CreateChildControls to decide whether the pager controls exist; 0 or a negative
		/// value turns paging off.
		/// </summary>
		protected int _PageSize = 10;

		[Personalizable(),WebDisplayName("Items per page"),WebBrowsable(true),
		WebDescription("Enter the number of items per page to enable paging.\nEnter '0' to disable paging")]
		public int PageSize
		{
			get { return _PageSize; }
			set { _PageSize = value; }
		}

		/// <summary>
		/// Raw HTML written as the first table row spanning both columns.
		/// </summary>
		protected string _Header = "";

		[WebDisplayName("Header"),Personalizable(),
		WebDescription("optionally display a custom web part header"),WebBrowsable(true)]
		public string Header
		{
			get { return _Header; }
			set { _Header = value; }
		}

		/// <summary>
		/// Raw HTML appended to every post in place of the metadata line. A leading "@" makes it
		/// global instead: it is written once after the table with the "@" removed, and the
		/// metadata line is kept.
		/// </summary>
		protected string _Footer = "";

		[WebDescription("optionally display a custom footer for each blog post"),WebBrowsable(true),Personalizable(),
		WebDisplayName("Footer")]
		public string Footer
		{
			get { return _Footer; }
			set { _Footer = value; }
		}

		/// <summary>
		/// Used only when the AEBL_Site app setting is empty. It takes ";"-separated site
		/// collection URLs, or a single prefix ending in "*" that selects every site collection of
		/// that web application whose URL starts with the prefix.
		/// </summary>
		protected string _SiteName = "";

		[WebDisplayName("Site Collection Name"),
		WebDescription("optionally enter the name of the site collection if the blogs are to be rolled-up in another site collection"),
		Personalizable(),WebBrowsable(true)]
		public string SiteName
		{
			get { return _SiteName; }
			set { _SiteName = value; }
		}

		/// <summary>
		/// Chooses the SPSiteDataQuery Webs scope: Recursive when true, SiteCollection otherwise.
		/// </summary>
		protected bool _SubsitesOnly = false;

		[WebDisplayName("Search only Subsites"),
		WebDescription("Roll up only blogs defined in a subsite of the current site"),
		Personalizable(),WebBrowsable(true)]
		public bool SubsitesOnly
		{
			get { return _SubsitesOnly; }
			set { _SubsitesOnly = value; }
		}

		protected bool _DetailViewPopup = false;

		[WebBrowsable(true),WebDisplayName("Open Links in Popup Window"),
		WebDescription("open the blog posts in a Sharepoint 2010 popup dialog window"),
		Personalizable()]
		public bool DetailViewPopup
		{
			get { return _DetailViewPopup; }
			set { _DetailViewPopup = value; }
		}

		/// <summary>
		/// Minutes to keep the query result and user picture data in the ASP.NET cache. The
		/// AEBL_CacheDuration app setting overrides it, and 0 bypasses the cache and removes any
		/// existing entry.
		/// </summary>
		protected int _CacheDuration = 0;

		[WebDisplayName("Cache Retention Time"),WebBrowsable(true),
		WebDescription("Enter the cache retention time in minutes"),Personalizable()]
		public int CacheDuration
		{
			get { return _CacheDuration; }
			set { _CacheDuration = value; }
		}

		/// <summary>
		/// Pipe-separated key=value pairs parsed at the start of RenderContents; the keys are
		/// newflag, imageborder, userphoto, trace and css.
		/// </summary>
		protected string _Options = "";

		[WebDescription("Enter any additional optional web part options as needed"),
		WebDisplayName("Options"),WebBrowsable(true),Personalizable()]
		public string Options
		{
			get { return _Options; }
			set { _Options = value; }
		}

		/// <summary>
		/// First source for the license key. When it is empty, RenderContents tries the AEBL and
		/// AEWB app settings and then a License.txt file.
		/// </summary>
		protected string _LicenseKey = "";

		[WebDisplayName("License Key"),WebBrowsable(true),
		WebDescription("Enter your Product License Key"),
		Personalizable()]
		public string LicenseKey
		{
			get { return _LicenseKey; }
			set { _LicenseKey = value; }
		}

		/// <summary>
		/// DateTime.MinValue means not yet stamped. OnPreRender sets it on first display, and the
		/// 30 day evaluation counts from it. It is persisted but hidden from the tool pane.
		/// </summary>
		protected DateTime _InstallDate = DateTime.MinValue;

		[WebBrowsable(false),WebDisplayName("Install Date"),Personalizable()]
		public DateTime InstallDate
		{
			get { return _InstallDate; }
			set { _InstallDate = value; }
		}

        /// <summary>
        /// Static, so it is shared by every instance of the web part in the application domain, not
        /// kept per page.
        /// </summary>
        public static string licenseInfo = "";

		/// <summary>
		/// Accumulates the whole HTML output, which is written once at the end of RenderContents;
		/// on an exception it is replaced by the error text.
		/// </summary>
		string lit = "";
		/// <summary>
		/// Collects diagnostic list items, written under the output only when the trace option is
		/// "1".
		/// </summary>
		string dmp = "";
		/// <summary>
		/// The three pager controls are created with the instance but only configured and added to
		/// Controls when paging is on; RenderContents renders them into lit.
		/// </summary>
		LinkButton prev = new LinkButton();
		LinkButton next = new LinkButton();
		LiteralControl pager = new LiteralControl();
		private string cssStyle = "";
		/// <summary>
		/// Major build version of the local farm. Values of 15 and above select the newer image
		/// paths, userphoto.aspx, the newer presence markup and the dialog script.
		/// </summary>
		private int SPVersion;

		#region EditorPart
		/// <summary>
		/// Returns a collection with exactly one custom MyEditor part. Its ID is derived from the
		/// web part ID, so several instances on one page get distinct editor IDs.
		/// </summary>
		public override EditorPartCollection CreateEditorParts()
		{
			ArrayList editorparts = new ArrayList();
			
			MyEditor editorpart = new MyEditor();
			editorpart.ID =  this.ID + "_editorPart";
			editorparts.Add(editorpart);
			 
			return new EditorPartCollection(editorparts);
		}
		#endregion

		bool paging = false;
		/// <summary>
		/// Zero-based page index. It is loaded from hiddenPageNbr only inside the click handlers,
		/// so a render without a pager click in the same request uses page 0.
		/// </summary>
		int pageNbr = 0;
		private HiddenField hiddenPageNbr;
		/// <summary>
		/// Random number chosen per render and used in the presence image IDs, so two instances of
		/// the part on one page produce different element IDs.
		/// </summary>
		int blogRollupInstanceId = 0;
        bool trace = false;
        bool isDisabled = false;
		/// <summary>
		/// Reads the current page from the hidden field, steps back one page without going below 0,
		/// and writes the value back so the next postback starts from it. For example, "2" becomes
		/// 1, while "0" stays 0.
		/// </summary>
		private void PagerPrev_Click(Object sender, EventArgs e)
		{
			if (!String.IsNullOrEmpty(hiddenPageNbr.Value))
			{
				pageNbr = int.Parse(hiddenPageNbr.Value);
			}
			if (pageNbr > 0)
			{
				pageNbr--;
				hiddenPageNbr.Value = pageNbr.ToString();
			}
		}
		/// <summary>
		/// Moves forward one page with no upper bound here; RenderContents disables the next button
		/// on the last page instead.
		/// </summary>
		private void PagerNext_Click(Object sender, EventArgs e)
		{
			if (!String.IsNullOrEmpty(hiddenPageNbr.Value))
			{
				pageNbr = int.Parse(hiddenPageNbr.Value);
			}
			pageNbr++;
			hiddenPageNbr.Value = pageNbr.ToString();
		}

		/// <summary>
		/// The AEdisabled=1 query parameter or a title ending in "/disabled" sets isDisabled, which
		/// makes this method, OnPreRender and RenderContents return at once.
		/// </summary>
		protected override void CreateChildControls()
		{
            isDisabled = Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled");
            if (isDisabled)
                return;
			paging = _PageSize > 0;
			if (paging)
			{
				// IDs are set before the buttons are added to Controls so their postback events
				// find these controls again and reach the Click handlers.
				prev.ID = "AEBLprev";
				prev.Text = "<";
				prev.Click += new EventHandler(this.PagerPrev_Click);
				prev.CausesValidation = false;
				prev.CssClass = "AEBLpager";
				prev.Attributes.Add("style","font:bold 12pt Consolas;text-decoration:none");
				this.Controls.Add(prev);

				pager.Text = "pager";
				this.Controls.Add(pager);

				next.ID = "AEBLnext";
				next.Text = ">";
				next.Click += new EventHandler(this.PagerNext_Click);
				next.CausesValidation = false;
				next.CssClass = "AEBLpager";
				next.Attributes.Add("style","font:bold 12pt Consolas;text-decoration:none");
				this.Controls.Add(next);

				// Exists only when paging is on; the click handlers that read it are wired to
				// buttons that exist only in the same case.
				hiddenPageNbr = new HiddenField();
				hiddenPageNbr.EnableViewState = true;
				this.Controls.Add(hiddenPageNbr);
			}
		}

		/// <summary>
		/// On first display, when no install date is stored and no AEBL app setting exists, stamps
		/// the current time. It marks personalization dirty only if a WebPartManager is present, so
		/// the stamp is saved; errors go into lit.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			if (isDisabled)
				return;
			string lic = ConfigurationSettings.AppSettings["AEBL"];

			if (_InstallDate == DateTime.MinValue && string.IsNullOrEmpty(lic))
			{
                try
                {
                    bool isEnabled = false;
                    System.Web.UI.WebControls.WebParts.WebPartManager wpm = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page);
                    isEnabled = wpm != null;
                    _InstallDate = DateTime.Now;
                    if (isEnabled)
                        SetPersonalizationDirty();
                }
                catch (Exception err)
                {
                    lit += "Web Part Manager:" + err.Message;
                }
			}
		}

		/// <summary>
		/// Shortens HTML to about limit visible characters while keeping the markup well formed.
		/// pos2 marks the end of the last tag, pos1 the start of the next tag, and pos3 counts the
		/// decoded text seen so far. Opening tag names go onto a stack, and at the end "... " and
		/// closing tags for every open element are appended.
		/// </summary>
		private string TruncateHtml(string input, int limit)
		{
			if (trace)
				dmp += "<br>truncating to " + limit;

			// Tabs and line breaks become spaces and runs of spaces collapse to one, so the
			// character count lines up with the space-joined word prefix the caller measured.
			input = input.Replace("\t", " ");
			input = input.Replace("\r", " ");
			input = input.Replace("\n", " ");
			while (input.IndexOf("  ") != -1)
			{
				input = input.Replace("  ", " ");
			}

			int pos1 = -1;
			int pos2 = -1;
			int pos3 = 0;
			int loop = 0;
			ArrayList tags = new ArrayList();
			string output = String.Empty;

			while (true)
			{
				loop++;
				// Guard against endless scanning: after 999 tags the output becomes an error
				// message, which still gets "... " and any pending closing tags.
				if (loop > 999)
				{
					output = "Error: HTML too complex!";
					break;
				}

				pos1 = input.IndexOf("<", pos2 + 1);
				if (pos1 == -1)
				{
					pos1 = input.Length;

				}
				// When the text before the next tag would reach the limit, the output is
				// everything up to the last tag plus the first charsLeftToAdd decoded characters.
				// Example: "<b>Hello world</b> more" with limit 8 gives "<b>" plus "Hello wo", and
				// the method returns "<b>Hello wo... </b>".
				if (pos3 + HtmlLengthBetween(input, pos2 + 1, pos1) >= limit)
				{
					int charsLeftToAdd = limit - pos3;

					output = input.Substring(0, pos2 + 1);
					output += HtmlSubString(input, pos2 + 1, charsLeftToAdd);

					break;
				}
				// No further tag and the limit was not reached, so the whole input is kept.
				if (pos1 == input.Length)
				{
					output = input;
					break;
				}
				pos3 += HtmlLengthBetween(input, pos2 + 1, pos1);

				pos2 = input.IndexOf(">", pos1);

				// An unterminated tag ends the scan, and the output stops just before its "<".
				if (pos2 == -1)
				{
					output = input.Substring(0, pos1);

					break;
				}

				// Self-closing tags such as "<br/>" are not stacked. The tag name runs from after
				// "<" to the first space or the ">", whichever comes first.
				if (input[pos2 - 1] != '/')
				{
					int ix = input.IndexOf(" ", pos1);
					if (ix == -1 || ix > pos2)
						ix = pos2;

					string tag = input.Substring(pos1 + 1, ix - pos1 - 1);

					// A closing tag removes its last matching opening tag and everything stacked
					// after it, so elements never closed, such as a plain "<br>" inside a
					// paragraph, are dropped as well.
					if (tag.StartsWith("/"))
					{
						tag = tag.Substring(1);
						int pos = tags.LastIndexOf(tag);
						if (pos >= 0)
							tags.RemoveRange(pos, tags.Count - pos); 
					}
					else
					{
						tags.Add(tag);
					}
				}
			}
			if (trace)
				dmp += "<br>truncated:" + loop;
			output += "... ";

			// Reversing closes the innermost open element first.
			tags.Reverse();

			foreach (string tag in tags)
			{
				output += "</" + tag + ">";
			}

			return output;
		}

		/// <summary>
		/// Counts the visible characters of a text run: the segment is trimmed and HTML-decoded, so
		/// " a&amp;amp;b " counts as 3. An empty range counts as 0.
		/// </summary>
		private int HtmlLengthBetween(string input, int start, int end)
		{
			string segment = input.Substring(start, end - start).Trim();

			if (String.IsNullOrEmpty(segment))
				return 0;

			string html = HttpUtility.HtmlDecode(segment);

			return html.Length;
		}

		/// <summary>
		/// Decodes everything from start on, trims the end, keeps the first length characters and
		/// re-encodes them, so an entity such as "&amp;amp;" counts as one character and is never
		/// cut in half.
		/// </summary>
		private string HtmlSubString(string input, int start, int length)
		{
			string decoded = HttpUtility.HtmlDecode(input.Substring(start).TrimEnd());

			return HttpUtility.HtmlEncode(decoded.Substring(0, length));
		}

		/// <summary>
		/// Builds the whole output in lit. In order: trace settings, options, license check, site
		/// collection list, then for each site collection a query, filtering, paging and row HTML,
		/// followed by sorting, the pager and the final write.
		/// </summary>
		protected override void RenderContents(HtmlTextWriter writer)
		{
			if (isDisabled)
				return;
			// Numeric AEtrace query parameter; a non-numeric value throws before the main try
			// block. Values 4712 to 4714 return before anything is written. Most later values
			// return only from the elevated delegate, so the current site collection stops and
			// rendering goes on, while 4727 also ends the site collection loop.
			int aeTrace = 0;
			if (Page.Request.QueryString["AEtrace"] != null)
			{
				aeTrace = int.Parse(Page.Request.QueryString["AEtrace"]);
			}

			SPVersion = Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Major;
			dmp += "<br>SP Version=" + SPVersion;

			// Default of 3 days for the new flag. Both the AE_NewFlag app setting and the newflag
			// option are parsed with int.Parse outside the main try block.
			int newFlagDays = 3;
			string newFlag = ConfigurationSettings.AppSettings["AE_NewFlag"];
			if (!String.IsNullOrEmpty(newFlag))
			{
				newFlagDays = int.Parse(newFlag);
			}

			// OPTIONS
			// newflag=3|imageborder=0|userphoto=1|trace=1|css=abc
			string imageBorder = "border:1px solid silver;";
			bool userPhoto = false;

			// On version 15 and above, author pictures default to userphoto.aspx; the userphoto
			// option can change this either way.
			if (SPVersion >= 15)
			{
				userPhoto = true;
			}

			// Each entry is split at its first "="; an entry without "=" keeps an empty value. For
			// example "newflag=7|imageborder=0" sets newFlagDays to 7 and clears the image border
			// style. An empty Options string yields one empty entry that matches no key.
			foreach (string option in _Options.Split('|'))
			{
				string tag = option;
				string value = "";
				int p = tag.IndexOf("=");
				if (p > 0)
				{
					value = tag.Substring(p+1);
					tag = tag.Substring(0, p);
				}

				switch (tag.ToLower())
				{
					case "newflag":
						newFlagDays = int.Parse(value);
						break;
					case "imageborder":
						imageBorder = value;
						if (imageBorder == "0")
							imageBorder = "";
						break;
					case "userphoto":
						userPhoto = value == "1";
						break;
					case "trace":
						trace = value == "1";
						break;
                    case "css":
                        cssStyle = value;
                        break;
				}
				dmp += "<li>Option "+ tag + "=" + value;
			}
			// Opens the container table, which is closed after the sorted rows are appended.
			lit += "<table class=AEBlogContainer border=0 cellpadding=2 cellspacing=0 style='"+_BGColor+"'>";
			ArrayList rows = new ArrayList();
			// Sort keys of the form "yy-MM-dd-HH-mm|rowIndex". Unused slots stay null: Array.Sort
			// puts nulls first and Reverse moves them last, so the first count entries are the
			// real keys, newest first. The array grows by 200 when count reaches its length.
			string[] rowDates = new string[200]; 
			int nbrFeedItems = _NbrItems;
			if (aeTrace == 4712)
				return;
            // Seeded from a new GUID's hash, so instances rendered within the same moment still
            // get different seeds.
            Random rnd = new Random(System.Guid.NewGuid().GetHashCode());
			blogRollupInstanceId = rnd.Next(999999);
            // Stays 0 unless an evaluation period or a valid key sets it to 4; 0 stops rendering
            // after the license notice.
            int licStatus = 0;
            string licKey = _LicenseKey;
			string state = "";
			if (String.IsNullOrEmpty(licKey))
			{
				licKey = ConfigurationSettings.AppSettings["AEBL"];
			}
			if (String.IsNullOrEmpty(licKey))
			{
				licKey = ConfigurationSettings.AppSettings["AEWB"];
			}
			// check license
			string sfaPath = HttpContext.Current.Server.MapPath(@"~\_layouts");
			if (String.IsNullOrEmpty(licKey))
			{
				try
				{
					int finx = sfaPath.LastIndexOf(@"\");
					string licFile = sfaPath.Substring(0, finx) + @"\Features\TelvoTor\License.txt";
					if (trace)
						dmp += "<li>LicFile=" + licFile;
					StreamReader sr = new StreamReader(licFile.Replace('\\', Path.DirectorySeparatorChar));
					licKey = sr.ReadToEnd();
					if (trace)
						dmp += "<br>LicKey read (" + licKey.Length + " chars)";
					sr.Close();
				}
				catch (Exception err1)
				{
					if (trace)
						dmp += "<br>License File Read Error:" + err1.Message;
				}
			}
			// Without any key, the evaluation lasts 30 days from _InstallDate. Day 31 and later
			// show the expiry text instead of posts.
			if (String.IsNullOrEmpty(licKey))
			{
				TimeSpan tdelta1 = DateTime.Now - _InstallDate;
				if (tdelta1.Days > 30)
				{
					state = "30 day Evaluation period has expired!";
				}
				else
				{
					licStatus = 4;
					licenseInfo = "30 day Evaluation period: " + (30-tdelta1.Days) + " days left";
				}
			}
			else
			{
				// The key is split on "-". The numeric fields and a value derived from the
				// character codes of the first field feed a modulo checksum that must equal the
				// sixth field. The second numeric field is then compared with the day count since
				// a fixed base date, and a third field of 11 marks an evaluation key. Missing
				// fields or non-numeric parts throw and land in the catch.
				try
				{
					licenseInfo = "";
					state = "Invalid License Key";
					string[] parts = licKey.Split('-');
					if ((parts[0] == "AEBL" && (parts[1] == "2" || parts[1] == "3")) || parts[0] == "AEWB")
					{
						int p1 = int.Parse(parts[2]);
						int p2 = int.Parse(parts[3]);
						int p3 = int.Parse(parts[4]);
						int p0 = (parts[0][2] - 64) * 1000 + (parts[0][3] - 64);
						int chksum = (p1 + p2 + p3 + p0) % 999;
						if (parts[0] == "AEWB")
						{
							chksum = (p1 + p2) % 99;
						}
						if (chksum == int.Parse(parts[5]))
						{
							// check validity
							DateTime baseDate = new DateTime(1951, 10, 17);
							TimeSpan tDelta = DateTime.Now - baseDate;
							int tnow = tDelta.Days;
							if (tnow <= p2)
							{
								state = "";
								licStatus = 4;
								if (p3 == 11)
								{
									state = "Evaluation copy:" + (p2 - tnow) + " days left";
								}
							}
							else
							{
								state = "Trial License has expired!";
							}
						}
					}
				}
				catch
				{
					state = "License Key Error";
				}
			}
			// Without a valid license, only the state text and an evaluation notice are written,
			// and lit is discarded.
			if (licStatus == 0)
			{
				writer.Write(state + "<br><b><a href='http://www.torvatec.com/apps/page.asp?Q=5791'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2017 <a href='http://www.torvatec.com'>TORVATEC ENGINEERING AG</a>)");
                return;
			}

			// start here
			try
			{
				SPSecurity.CodeToRunElevated secureCode = null;
				string approved = ConfigurationSettings.AppSettings["AEBL_Approved"];
				if (String.IsNullOrEmpty(approved)) approved = "Approved";

				string authorField = ConfigurationSettings.AppSettings["AEBL_Author"];
				if (String.IsNullOrEmpty(authorField)) authorField = "Author";

				// With no include list every row starts out accepted; otherwise acceptance depends
				// on the entries.
				bool hasIncludes = !String.IsNullOrEmpty(_IncludeBlogs);
				// When on, the picture cell shows the first image found in the post body instead
				// of an author picture; a trailing ";embedded" on DefaultThumbnail turns it on as
				// well.
				bool extractImage = ConfigurationSettings.AppSettings["AEBL_ExtractImage"] == "1";
				string elevation = ConfigurationSettings.AppSettings["AEBL_MySite"];
				SPSite mySiteSite = null;
				int count = 0;

				// The AEBL_Site app setting takes precedence over the SiteName property.
				string blogSite = ConfigurationSettings.AppSettings["AEBL_Site"];
				if (String.IsNullOrEmpty(blogSite)) blogSite = _SiteName;

				ArrayList siteCollections = new ArrayList();
				if (aeTrace == 4713)
					return;
				bool mySiteBlogs = false;
				if (!String.IsNullOrEmpty(blogSite))
				{
					// add all site collections of the web application below the given URL if it ends in *
					if (blogSite.EndsWith("*"))
					{
						// mySiteBlogs disables the per-site early stop at nbrFeedItems, because
						// many site collections are expected.
						mySiteBlogs = true;
						blogSite = blogSite.Replace("*", "");
						if (secureCode == null)
						{
							// Enumerates the web application's site collections under elevated
							// privileges and keeps the URLs that start with the prefix with its
							// "*" removed.
							secureCode = delegate
							{
								SPWebApplication webApp = SPWebApplication.Lookup(new Uri(blogSite));
								foreach (SPSite mySiteSiteColl in webApp.Sites)
								{
									if (trace)
										dmp += "<li>Sitecoll:" + mySiteSiteColl.Url;
									if (mySiteSiteColl.Url.StartsWith(blogSite))
									{
										siteCollections.Add(mySiteSiteColl.Url);
										if (trace)
											dmp += " ..adding";
									}
								}
							};
						}
						SPSecurity.RunWithElevatedPrivileges(secureCode);
					}
					else
					{
						// Explicit URLs are added as given, in order; each one is opened with new
						// SPSite later.
						string[] sites = blogSite.Split(';');
						for (int n = 0; n < sites.Length; n++)
						{
							if (trace)
								dmp += "<li>adding Sitecoll:" + sites[n];
							siteCollections.Add(sites[n]);
						}
					}
				}
				else
				{
					// "current" stands for the context site collection, which is taken from
					// SPContext instead of being opened.
					siteCollections.Add("current"); // the default
				}

				if (aeTrace == 4714)
					return;
				// Placeholder written into each row's style attributes. When rows are emitted
				// after sorting, it becomes empty for the first row and a silver top border for
				// the others, so separators appear only between rows.
				string topline = "[topline]";
				// Passed as the Source parameter of detail links so the display form returns to
				// this page.
				string pageUrl = HttpContext.Current.Request.Url.PathAndQuery;
				string[] includes = _IncludeBlogs.ToLower().Split(';');

				string defaultThumb = _DefaultThumbnail;
				// Thumbnail width, default "48". It can come from the AEBL_ThumbnailSize app
				// setting or a ";size=" suffix, and the value "t" switches to the thumbnail path
				// form and drops the width attribute.
				string thumbSize = "48";
                string AEBL_ThumbnailSize = ConfigurationSettings.AppSettings["AEBL_ThumbnailSize"];
                if (!String.IsNullOrEmpty(AEBL_ThumbnailSize))
                {
                    thumbSize = AEBL_ThumbnailSize;
                }
                
                if (defaultThumb.Contains(";size="))
				{
					int pt = defaultThumb.IndexOf(";size=");
					thumbSize = defaultThumb.Substring(pt+6);
					defaultThumb = defaultThumb.Substring(0, pt);
				}
                if (defaultThumb.EndsWith(@";embedded"))
                {
                    int px = defaultThumb.IndexOf(";embedded");
                    defaultThumb = defaultThumb.Substring(0, px);
                    extractImage = true;
                }

				#region Options
				// When set, replaces the file name of the list's display form. For example,
				// "Lists/Posts/DispForm.aspx" with "Post.aspx" becomes "Lists/Posts/Post.aspx".
				string detailPage = ConfigurationSettings.AppSettings["AEBL_DetailPage"];
				// When set, user pictures keep only their file name, placed under this folder.
				string AEBLImagePath = ConfigurationSettings.AppSettings["AEBL_ImagePath"];

				bool showTitle = true;
				string AEBL_SuppressTitle = ConfigurationSettings.AppSettings["AEBL_SuppressTitle"];
				if (AEBL_SuppressTitle == "1")
				{
					showTitle = false;
				}
				string titleStyle = ConfigurationSettings.AppSettings["AEBL_TitleStyle"];
				string dateFormat = ConfigurationSettings.AppSettings["AEBL_DateFormat"];
				if (String.IsNullOrEmpty(dateFormat))
				{
					dateFormat = "g";
				}
				// Resolves the localized "Account" resource in the web's language when the UI
				// culture differs from it, otherwise in the UI culture; the result only appears in
				// the trace.
				int localeLCID = CultureInfo.CurrentUICulture.LCID;
				if (trace)
					dmp += "<li>Current Locale=" + localeLCID;
				int srcLCID = (int)(Microsoft.SharePoint.SPContext.Current.Web.Language);
				if (trace)
					dmp += "<br>Default Locale=" + srcLCID;
				bool alterLCID = localeLCID != srcLCID;

				string dispName = "";
				if (alterLCID)
				{
					dispName = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:Account", "core", (uint)srcLCID);
				}
				else
				{
					dispName = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:Account", "core", (uint)localeLCID);
				}
				if (trace)
					dmp += "<li>Account Column Name=" + dispName;

				string footer = _Footer;
				bool globalFooter = false;
				// A leading "@" marks the footer as global; see the branch after the table.
				if (footer.StartsWith("@"))
				{
					globalFooter = true;
				}
				#endregion

				if (!String.IsNullOrEmpty(_Header))
				{
					lit += "<tr><td colspan=2>" + _Header + "</td></tr>";
				}

				foreach (string siteColl in siteCollections)
				{
					if (trace)
						dmp += "<hr>processing Sitecoll:" + siteColl;
					string mySiteDomain = "";
					// For a site URL containing "/personal/", keeps everything before that
					// segment, so body image URLs that start with "/personal/" can be made
					// absolute.
					if (siteColl.Contains("/personal/"))
					{
						int finx1 = siteColl.IndexOf("/personal/");
						mySiteDomain = siteColl.Substring(0, finx1);
					}
					try
					{
					// All querying for this site collection runs under elevated privileges.
					// mySiteSite is assigned inside the delegate and disposed in the finally
					// below.
					SPSecurity.RunWithElevatedPrivileges(delegate()
					{
						if (siteColl != "current")
						{
							mySiteSite = new SPSite(siteColl);

						}
						else
						{
							mySiteSite = SPContext.Current.Site;
						}

							if (aeTrace == 4715)
								return;
							SPSiteDataQuery q = new SPSiteDataQuery();
							#region Templates
							// The view fields request ID, Title, Author, the three dates, Body and
							// NumComments; WebId and ListId, read later, come with every
							// SPSiteDataQuery row.
							q.ViewFields = "<FieldRef Name=\"ID\"/>";
							q.ViewFields += "<FieldRef Name=\"Title\"/>";
							q.ViewFields += "<FieldRef Name='Author' Type='User' Nullable='TRUE' />";
							q.ViewFields += "<FieldRef Name='PublishedDate' Type='Date' />";
							q.ViewFields += "<FieldRef Name='Created' Type='Date' />";
							q.ViewFields += "<FieldRef Name='Modified' Type='Date' />";
							q.ViewFields += "<FieldRef Name='Body' />";
							q.ViewFields += "<FieldRef Name='NumComments' />";
							#endregion
							q.Lists = "<Lists ServerTemplate=\"301\"/>";

							if (_SubsitesOnly)
							{
								q.Webs = "<Webs Scope=\"Recursive\"/>";
							}
							else
							{
								q.Webs = "<Webs Scope=\"SiteCollection\"/>";
							}
							string query = "";
							# region query
							// Builds CAML that sorts by PublishedDate descending and keeps items
							// whose _ModerationStatus is 0. With Category "A;B" the Where becomes
							// And(moderation, Or(Eq A, Eq B)); with "!A" it becomes
							// And(moderation, Neq A).
							query = "<OrderBy><FieldRef Name='PublishedDate' Ascending='False' /></OrderBy>";
							query += "<Where>";
							if (!String.IsNullOrEmpty(_Category))
							{
								query += "<And>";
							}
							query += "<Eq><FieldRef Name='_ModerationStatus' /><Value Type='Number'>0</Value></Eq>";
							if (!String.IsNullOrEmpty(_Category))
							{
								string[] categories = _Category.Split(';');
								string andor = "Or";
								if (categories[0].StartsWith("!"))
									andor = "And";
								if (categories.Length > 1)
								{
									query += "<" + andor + ">";
								}
								for (int m = 0; m < categories.Length; m++)
								{
									if (categories[m].StartsWith("!"))
									{
										// SecurityElement.Escape escapes XML special characters so
										// a category name cannot break the CAML.
										query += "<Neq><FieldRef Name='PostCategory' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(categories[m].Substring(1)) + "</Value></Neq>";
									}
									else
									{
										query += "<Eq><FieldRef Name='PostCategory' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(categories[m]) + "</Value></Eq>";
									}
								}
								if (categories.Length > 1)
								{
									query += "</" + andor + ">";
								}
								query += "</And>";
							}
							query += "</Where>";
							#endregion query

							q.Query = query;
							if (trace)
								dmp += "<li>CAML=" + query.Replace("<", "[").Replace(">", "]");

                            // Gets one entry per accepted row, so the number of times a URL occurs
                            // equals the posts already taken from that blog; it starts empty for
                            // each site collection.
                            ArrayList allWebUrls = new ArrayList();  // remember all rolled-up blog URLs to avoid duplicates

							if (aeTrace == 4716)
								return;
							using (SPWeb currWeb = mySiteSite.OpenWeb())
							{
								if (aeTrace == 4717)
									return;
								// The key includes the web part ID and the site collection, so
								// instances and site collections keep separate cached results. A
								// cached DataTable is the same object for every request until it
								// expires.
								string cacheKey = "AEBlog" + this.ID + siteColl;
								int cacheDuration = _CacheDuration;
								string cacheDurationOption = ConfigurationSettings.AppSettings["AEBL_CacheDuration"];
								if (!String.IsNullOrEmpty(cacheDurationOption))
								{
									cacheDuration = int.Parse(cacheDurationOption);
								}

								DataTable dt;
								// The site is queried when nothing is cached or caching is off. A
								// positive duration stores the result with an absolute expiry,
								// while a duration of 0 also removes an entry left from earlier
								// settings.
								if (HttpContext.Current.Cache[cacheKey] == null || cacheDuration == 0)
								{
									dt = currWeb.GetSiteData(q);
									if (cacheDuration > 0)
									{
										HttpContext.Current.Cache.Insert(cacheKey, dt, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
										if (trace)
											dmp += "<br>Data added to cache..";
									}
									else if (HttpContext.Current.Cache[cacheKey] != null)
									{
										HttpContext.Current.Cache.Remove(cacheKey);
										if (trace)
											dmp += "<br>Cache removed";
									}
								}
								else
								{
									if (trace)
										dmp += "<li>fetching Data from cache  using " + cacheKey;
									dt = (DataTable)HttpContext.Current.Cache[cacheKey];
								}

								if (aeTrace == 4718)
									return;
								// Rows rendered on the current page from this site collection;
								// rendering stops taking rows once it reaches PageSize.
								int rowsDone = 0;
								foreach (DataRow row in dt.Rows)
								{
									try
									{
										// Each row's web is opened by its WebId and disposed in
										// the finally; any failure for the row is caught below and
										// the row is skipped.
										SPWeb spBlogWeb = currWeb.Site.OpenWeb(new Guid(row["WebId"].ToString()));
										try
										{
											SPList list = spBlogWeb.Lists[new Guid(row["ListId"].ToString())];
											if (trace)
											{
												dmp += "<li>finding " + list.ParentWebUrl + " ID=" + row["ID"].ToString();
											}
											if (aeTrace == 4719)
												return;

											bool dup = false;
											int dupCnt = 0;
											for (int zz = 0; zz < allWebUrls.Count; zz++)
											{
												if (list.ParentWebUrl == (string)allWebUrls[zz])
												{
													dupCnt++;
													if (dupCnt >= _NbrItemsPerList)
													{
														if (trace)
															dmp += "<li>duplicate found";
														dup = true;
														break;
													}
												}
											}
											if (aeTrace == 4720)
												return;

											// An exclusion entry that matches clears doAdd and
											// stops the loop, and one that does not match sets
											// doAdd. An inclusion match sets doAdd and stops. For
											// "!blogs/a", the web "/blogs/b" is added; for
											// "blogs/a;blogs/b", the web "/blogs/c" is not.
											bool doAdd = !hasIncludes;
											if (hasIncludes)
											{
												string thisBlog = list.ParentWebUrl.ToLower();
												for (int zz = 0; zz < includes.Length; zz++)
												{
													includes[zz] = includes[zz].Trim();
													if (trace)
														dmp += "<li>checking " + thisBlog + " - " + includes[zz];
													if (includes[zz].StartsWith("!"))
													{
														if (thisBlog == "/" + includes[zz].Substring(1))
														{
															if (trace)
																dmp += " ..excluding";
															doAdd = false;
															break;
														}
														else
														{
															doAdd = true;
														}
													}
													else if (thisBlog == "/" + includes[zz])
													{
														doAdd = true;
														break;
													}
													if (trace)
														dmp += "<li>skipping " + list.ParentWebUrl;
												}
											}
											
											if (_SuppressDefaultPosts)
											{
												if (trace)
													dmp += "<li>" + row["Created"] + ";" + row["Modified"];
												// Identifies the default first post by ID "1"
												// together with identical Created and Modified
												// values.
												if (row["Created"].ToString() == row["Modified"].ToString() && row["ID"].ToString() == "1")
												{
													doAdd = false;
												}
											}
											if (aeTrace == 4721)
												return;

											// The publish date is compared with the server time
											// converted into the blog web's regional time zone,
											// and posts dated later are hidden.
											DateTime pubDate = DateTime.Parse(row["PublishedDate"].ToString());
											DateTime tNow = SPUtility.GetServerNow(spBlogWeb);
											DateTime userNow = spBlogWeb.RegionalSettings.TimeZone.UTCToLocalTime(tNow);
											if (trace)
												dmp += "<li>PubDate=" + pubDate.ToString() + "|" + DateTime.Now.ToString() + "|utcdate=" + userNow;
											if (pubDate > userNow)
											{
												doAdd = false;
												if (trace)
													dmp += "..future post";
											}
											else
											{
												if (_Expires > 0)
												{
													if (pubDate.AddDays(_Expires) < DateTime.Today)
													{
														doAdd = false;
														if (trace)
															dmp += "..expired post";
													}
												}
											}
													
											if (!dup)
											{
												if (doAdd)
												{
													if (aeTrace == 4722)
														return;
													if (trace)
													{
														dmp += "<li>adding " + list.ParentWebUrl;
													}
													allWebUrls.Add(list.ParentWebUrl);

													// count numbers every accepted post across site
													// collections, including skipped ones, so the total
													// page count is known. With PageSize 10 and pageNbr
													// 1, posts 0 to 9 are counted and skipped, the next
													// ten are rendered, and later ones are counted only.
													if (paging)
													{
														if (trace)
															dmp += "<br>paging check=" + count + "/" + pageNbr + "/" + rowsDone;
														if (count >= pageNbr * _PageSize && rowsDone < _PageSize)
														{
															
														}
														else
														{
															if (rowsDone >= _PageSize)
																dmp += "<br>page size reached";
															else
																dmp += "<br>skipping page " + count;
															count++;
															continue;
														}
													}
													if (aeTrace == 4723)
														return;

													string itemID = row["ID"].ToString();
													// The display form URL is relative to the blog web
													// and is joined to bURL to form the detail link.
													string detailPageUrl = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
													if (trace)
														dmp += "<li>Detail page=" + detailPageUrl;
													if (!String.IsNullOrEmpty(detailPage))
													{
														int p2 = detailPageUrl.LastIndexOf("/");
														if (p2 > 0)
														{
															detailPageUrl = detailPageUrl.Substring(0, p2 + 1) + detailPage;
														}
													}

													// For explicitly named site collections, prefixes
													// the scheme and host of the configured URL to the
													// server-relative web URL. A root web "/" has its
													// last slash at index 0 and stays relative.
													string bURL = list.ParentWebUrl;
													if (siteColl != "current")
													{
														if (trace)
															dmp += "<li>blogURL=" + list.ParentWebUrl;
														int p3 = list.ParentWebUrl.LastIndexOf("/");
														if (p3 > 0)
														{
															bURL = new Uri(siteColl).GetLeftPart(UriPartial.Authority) + list.ParentWebUrl;
														}
													}

													// The anchor is left open; callers close it after
													// the title or the read-more text.
													string detailLink = "<a href='" + bURL + "/" + detailPageUrl + "?ID=" + itemID + "&Source=" + HttpUtility.UrlEncode(pageUrl) + "'>";
													string postItemStyle = "";
													string newImg = "";
													if (_NewFlag && pubDate.AddDays(newFlagDays) >= DateTime.Today)
													{
														newImg = "<img src='/_layouts/" + localeLCID + "/images/new.gif' alt='New' title='New' class='ms-newgif' />";
														postItemStyle = " AEBLitemtitlenew";
													}

													// The title is HTML-encoded; titleStyle comes
													// unencoded from the AEBL_TitleStyle app setting.
													string title = detailLink + "<strong><span class='AEBLitemtitle" + postItemStyle + "' style='" + titleStyle + "'>" + HttpUtility.HtmlEncode(row["Title"].ToString()) + "</span></strong></a>" + newImg + "<br/>";
													if (aeTrace == 4724)
														return;

													string body = row["Body"].ToString();
													// Replaces each double space once, so longer runs of
													// spaces only shrink partly; the word split later
													// treats each single space as a separator.
													body = body.Replace("&nbsp;", " ");
													body = body.Replace("  ", " ");

													string bodyPictureURL = "";
													// Takes the first "<img", finds "src=" after it, and
													// uses the character right after "src=" as the quote
													// that ends the URL. For src="/a/b.png" the URL is
													// "/a/b.png".
													int posImage = body.IndexOf("<img");
													if (posImage >= 0)
													{
														int start1 = body.IndexOf("src=", posImage + 4);
														if (start1 > 0)
														{
															int end1 = body.IndexOf(body[start1 + 4], start1 + 5);
															bodyPictureURL = body.Substring(start1 + 5, end1 - start1 - 5);
															if (bodyPictureURL.StartsWith("/personal/"))
															{
																bodyPictureURL = mySiteDomain + bodyPictureURL;
															}
														}
													}

													// The stripped text is used for counting words even
													// when HTML is kept, so the limit refers to visible
													// words.
													string strippedBody = Regex.Replace(body, "<[^>]*>", String.Empty);
													if (_SuppressHtml)
													{
														body = strippedBody;
													}

													string[] words = strippedBody.Split(' ');
													// Plain mode keeps the first _More words. With _More
													// 3, "one two three four" becomes "one two three...
													// " followed by the read-more link. Bodies with
													// _More words or fewer stay whole and get no link.
													if (words.Length > _More && _SuppressHtml)
													{
														string moreBody = "";
														for (int y = 0; y < _More; y++)
														{
															moreBody += words[y];
															if (y < _More - 1)
															{
																moreBody += " ";
															}
														}
														body = moreBody + "... " + detailLink + _MoreText + "</a>";
													}
													else if (words.Length > _More && !SuppressHtml)
													{
														string moreBody = "";
														if (_More > 0)
														{
															string plainMoreBody = "";
															for (int y = 0; y < _More; y++)
															{
																plainMoreBody += words[y];
																if (y < _More - 1)
																{
																	plainMoreBody += " ";
																}
															}
															// HTML mode passes the character length of the plain
															// word prefix as the limit; "one two three" gives
															// 13. With _More 0, the body becomes just the
															// read-more link.
															moreBody = TruncateHtml(body, plainMoreBody.Length);
														}
														body = moreBody + detailLink + _MoreText + "</a>";
													}
													if (aeTrace == 4725)
														return;
													#region author

													string author = row["Author"].ToString();
													string[] authorparts = author.Split(';');

													// The author value has the lookup form "ID;#Name":
													// "12;#Name" gives user ID 12 and, after dropping
													// the leading "#", the display name "Name".
													int userID = int.Parse(authorparts[0]);
													string displayName = authorparts[1].Substring(1);
													string email = "";
													#endregion Author

													string rowHtml = "<tr>";
													#region author
													// Embedded mode always emits a picture cell, falling
													// back to the default thumbnail and leaving the cell
													// empty when both are missing.
													if (extractImage)
													{
														rowHtml += "<td class=AEBlogPicture valign=top style='" + topline + ";padding-right:10px'>";
														if(bodyPictureURL == "")
														{
															bodyPictureURL = defaultThumb;
														}
														if (!String.IsNullOrEmpty(bodyPictureURL))
														{
															rowHtml += "<img style='" + imageBorder + "margin-top:3px' width=" + thumbSize + " src='" + bodyPictureURL + "'>";
														}
														rowHtml += "</td>";
													}
													else
													{
														if (_ShowUserPictures)
														{
															try
															{
																string pictureURL = "";
																// Reuses cacheKey, which the list data no longer
																// needs, for a per-user entry holding
																// "pictureURL|email".
																cacheKey = "AEBlogUser" + userID + siteColl;
																if (HttpContext.Current.Cache[cacheKey] == null || cacheDuration == 0)
																{
																	if (trace)
																		dmp += "<li>get User Picture:" + userID;
																	string siteUrl = SPContext.Current.Web.Url;
																	if (!String.IsNullOrEmpty(blogSite))
																	{
																		siteUrl = blogSite;
																	}
																	SPSecurity.RunWithElevatedPrivileges(delegate()
																	{
																		// For the current site, opens blogSite or the
																		// context web URL; for explicit site collections it
																		// reuses the already open mySiteSite. Either way
																		// Picture and EMail come from the site's user
																		// information list.
																		if (siteColl == "current")
																		{
																			using (SPSite spsite1 = new SPSite(siteUrl))
																			using (SPWeb spweb1 = spsite1.OpenWeb())
																			{
																				SPList userInfoList = spweb1.SiteUserInfoList;
																				SPListItem item = userInfoList.Items.GetItemById(userID);
																				pictureURL = (string)item["Picture"];
																				email = (string)item["EMail"];
																			}
																		}
																		else
																		{
																			using (SPWeb spweb1 = mySiteSite.OpenWeb())
																			{
																				SPList userInfoList = spweb1.SiteUserInfoList;
																				SPListItem item = userInfoList.Items.GetItemById(userID);
																				pictureURL = (string)item["Picture"];
																				email = (string)item["EMail"];
																			}
																		}
																	});
																	if (cacheDuration > 0)
																	{
																		HttpContext.Current.Cache.Insert(cacheKey, pictureURL + "|" + email, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
																		if (trace)
																			dmp += "<li>User Data added to cache:" + userID;
																	}
																}
																else
																{
																	string strPicEmail = (string)HttpContext.Current.Cache[cacheKey];
																	// A cached value with nothing before "|" (no
																	// picture) leaves both the picture and the email
																	// empty, which leads to the default picture.
																	int separatorPos = strPicEmail.IndexOf("|");
																	if (separatorPos > 0)
																	{
																		pictureURL = strPicEmail.Substring(0, separatorPos);
																		email = strPicEmail.Substring(separatorPos + 1);
																	}
																	if (trace)
																		dmp += "<li>fetched User Data from cache for user " + cacheKey + "=" + strPicEmail;
																}
																if (!String.IsNullOrEmpty(pictureURL))
																{
																	if (trace)
																		dmp += "<br>UserPhoto=" + userPhoto + "|" + email;
																	// userphoto.aspx is used when the user photo flag is
																	// on and an email is known; otherwise the stored
																	// Picture URL is adjusted.
																	if (userPhoto && !String.IsNullOrEmpty(email))
																	{
																		pictureURL = "/_layouts/15/userphoto.aspx?size=S&accountname=" + email;
																	}
																	else
																	{
																			// The Picture field holds "url, description", so
																			// everything from the first comma is dropped.
																			int commaPos = pictureURL.IndexOf(",");
																			if (commaPos > 0)
																			{
																				pictureURL = pictureURL.Substring(0, commaPos);
																			}
                                                                            if (!String.IsNullOrEmpty(AEBLImagePath))
                                                                            {
                                                                                int pxx = pictureURL.LastIndexOf("/");
                                                                                if (pxx > 0)
                                                                                {
                                                                                    pictureURL = pictureURL.Substring(pxx+1);
                                                                                }
                                                                                pictureURL = AEBLImagePath + "/" + pictureURL;
                                                                            }
                                                                            // The "t" size points at the _t thumbnail folder:
                                                                            // "/lib/_w/photo_jpg.jpg" becomes folder "/lib" and
                                                                            // file "/photo_jpg_jpg", then
                                                                            // "/lib/_t/photo_jpg_jpg.jpg", which the final
                                                                            // Replace turns into "/lib/_t/photo_jpg.jpg".
                                                                            if (thumbSize == "t")
                                                                            {
                                                                                string fileName = pictureURL;
                                                                                string folder = "";
                                                                                int slashPos = pictureURL.LastIndexOf("/");
                                                                                if (slashPos > 0)
                                                                                {
                                                                                    folder = pictureURL.Substring(0, slashPos);
                                                                                    fileName = pictureURL.Substring(slashPos);
                                                                                }
                                                                                folder = folder.Replace("/_w", "");
                                                                                int dotPos = fileName.LastIndexOf(".");
                                                                                if (dotPos > 0)
                                                                                {
                                                                                    fileName = fileName.Remove(dotPos, 1);
                                                                                    fileName = fileName.Insert(dotPos, "_");
                                                                                }
                                                                                pictureURL = folder + @"/_t" + fileName + ".jpg";
                                                                                pictureURL = pictureURL.Replace("_jpg_jpg", "_jpg");
                                                                            }
																	}

																}
																else if (!String.IsNullOrEmpty(defaultThumb))
																{
																	pictureURL = defaultThumb;
																}
																else
																{
																	// Final fallback image; before version 15 the avatar
																	// embedded in the assembly is used through a web
																	// resource URL.
																	pictureURL = "/_layouts/images/person.gif";
																	if (SPVersion < 15)
                                                                        pictureURL = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "TelvoTor.avatar.gif");
																}
																rowHtml += "<td class=AEBlogPicture valign=top style='" + topline + ";padding-right:10px'>";
                                                                string imgWidth = "";
                                                                if (thumbSize != "t")
                                                                {
                                                                    imgWidth = "width=" + thumbSize;
                                                                }
																rowHtml += "<img style='" + imageBorder + "margin-top:3px' " + imgWidth + " src='" + pictureURL + "'>";
																rowHtml += "</td>";
															}
															catch (Exception err011)
															{
																// A picture lookup failure puts the error message in
																// the picture cell and leaves the rest of the row
																// intact.
																rowHtml += "<td><b>" + err011.Message + "</b></td>";
															}
														}
                                                        else if (_ShowBlogIcon)
                                                        {
                                                            string thumbnailURL = list.ParentWeb.SiteLogoUrl;
                                                            if (!String.IsNullOrEmpty(thumbnailURL))
                                                            {
                                                                rowHtml += "<td class=AEBlogPicture valign=top style='" + topline + ";padding-right:10px'>";
                                                                rowHtml += "<img style='" + imageBorder + "margin-top:3px' width=" + thumbSize + " src='" + thumbnailURL + "'>";
                                                                rowHtml += "</td>";
                                                            }
                                                        }
													}
												#endregion author
													rowHtml += "<td class=AEBlogBody valign=top style='" + topline + "'>";
													if (showTitle)
													{
														rowHtml += title;
													}
													rowHtml += "<p style='margin-top:2px;margin-bottom:6px'>" + body + "</p>";
													if (aeTrace == 4726)
														return;

													// A per-post footer replaces the metadata line.
													// Otherwise name, author, date, comments and
													// category are joined, with addBar adding " | "
													// before each later part.
													if (!String.IsNullOrEmpty(footer) && (!globalFooter))
													{
														rowHtml += footer;
													}
													else
													{
														bool addBar = false;

														if (_ShowBlogName)
														{
															rowHtml += "<a href='" + bURL + "'>";
															rowHtml += HttpUtility.HtmlEncode(list.ParentWeb.Title) + "</a>";
															addBar = true;
														}

														if (_ShowAuthor)
														{
															if (addBar)
															{
																rowHtml += " | ";
															}
															if (_ShowPresence)
															{
																// The older markup calls IMNRC with the email on
																// image load. Version 15 uses span and link markup
																// with a sip attribute, and its image id combines
																// blogRollupInstanceId and count to stay unique on
																// the page.
																string imgSrc = "<span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('" + email + "')\" ShowOfflinePawn=\"1\" alt=\"presence info\" id=\"AEBLOG_pawn_" + email + "_" + count + "\" >&nbsp;</span>";
																if (SPVersion >= 15)
                                                                    imgSrc = "<span class='ms-imnSpan'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='imn_" + blogRollupInstanceId + "_" + count + ",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip=\"" + email + "\" showofflinepawn='1'></span></a></span>";

																rowHtml += imgSrc;

															}
															rowHtml += HttpUtility.HtmlEncode(displayName);
															addBar = true;
														}
														if (_ShowDate)
														{
															if (addBar)
															{
																rowHtml += " | ";
															}
															addBar = true;
															if (_ShowTimeDelta)
															{
																// A "No Date" result is shown as "Today".
																string sDate = SPUtility.TimeDeltaAsString(pubDate, userNow);
																if (sDate == "No Date")
																	sDate = "Today";
																rowHtml += sDate;
															}
															else
															{
																// dateFormat is inserted into the composite format,
																// so "g" produces "{0:g}".
																rowHtml += string.Format("{0:" + dateFormat + "}", pubDate);
															}
														}

														if (_ShowComments)
														{
															try
															{
																string numComments = row["NumComments"].ToString();
																if (addBar)
																{
																	rowHtml += " | ";
																}
																addBar = true;
																string commentsImage = "/_layouts/images/notescallout.gif";
																if (SPVersion < 15)
																	commentsImage = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "TelvoTor.CommentsIcon.gif");
																rowHtml += "<nobr><img src='" + commentsImage + "' title='Comments'> " + numComments + "</nobr>";
															}
															catch (Exception errI0)
															{
																dmp += "<li>NumComments Error: " + errI0.Message;
															}
														}

														if (_ShowCategory)
														{
															bool foundItem = false;
															SPListItem postItem = null;
															try
															{
																SPListItemCollection items = list.Items;
																foreach (SPListItem item in items)
																{
																	if (item["ID"].ToString() == itemID)
																	{
																		foundItem = true;
																		postItem = item;
																		break;
																	}
																}
															}
															catch
															{
																dmp += "<li>List ID search error for ID " + itemID;
															}
															if (trace)
																dmp += "<li>List ID=" + itemID + " " + foundItem;
															if (foundItem && postItem["PostCategory"] != null)
															{
																string catName = "";
																try
																{
																	catName = postItem["PostCategory"].ToString();
																	if (trace)
																		dmp += "<li>check Category field type";
																	// Lookup categories are joined as "A, B". A plain
																	// value keeps only the text after the first ";#", so
																	// "3;#News" shows as "News".
																	if (postItem.Fields.GetFieldByInternalName("PostCategory").Type == SPFieldType.Lookup)
																	{
																		if (trace)
																			dmp += "<li>Category Lookup";
																		SPFieldLookupValueCollection choiceValues = postItem["PostCategory"] as SPFieldLookupValueCollection;
																		if (choiceValues != null)
																		{
																			if (trace)
																				dmp += "<li>Category Lookup values";
																			catName = "";
																			foreach (SPFieldLookupValue choiceValue in choiceValues)
																			{
																				if (!String.IsNullOrEmpty(catName))
																				{
																					catName += ", ";
																				}
																				catName += choiceValue.LookupValue;
																			}
																		}
																	}

																	if (!String.IsNullOrEmpty(catName))
																	{
																		int findx = catName.IndexOf(";#");
																		if (findx > 0)
																		{
																			catName = catName.Substring(findx + 2);
																		}
																		rowHtml += "<br/>Category: " + HttpUtility.HtmlEncode(catName);
																	}
																}
																catch (Exception err7)
																{
																	rowHtml += "<br>Category Error:" + err7.Message;
																}
															}
														}

														rowHtml += "<br/><br/>";
													}

													rowHtml += "</td></tr>";
													rows.Add(rowHtml);
													if (trace)
														dmp += "<br>adding row " + count;
													#region Sorting
													// Grows the key array by 200 when count reaches its
													// length, so the sort key below always has a slot.
													if (count >= rowDates.Length)
														Array.Resize(ref rowDates, count + 200);
													rowDates[count] = pubDate.ToString("yy-MM-dd-HH-mm") + "|" + (rows.Count - 1);
													count++;
													#endregion Sorting

													if (aeTrace == 4727)
														break;
													// count includes posts skipped by paging. The break
													// ends only this site collection's rows, and the
													// stop does not apply to "*" site lists.
													if (count >= nbrFeedItems && !mySiteBlogs) break;
													rowsDone++;
												}
											}
										}
										finally
										{
											if (spBlogWeb != null)
											{
												spBlogWeb.Dispose();
											}
										}
									}
									catch (Exception err1)
									{
										// Row errors always go to the trace, and they appear in
										// the output unless the message starts with "The system
										// cannot find the file".
										dmp += "<li>Web Error: " + err1.Message + "<br>" + err1.StackTrace;
										if (!err1.Message.StartsWith("The system cannot find the file"))
											lit += "<br>Web Error: " + err1.Message;
									}
								}
								if (aeTrace == 4799)
									return;
							}
					});
					}
					finally
					{
						// Only site collections opened from configured URLs are disposed; the
						// context site belongs to SPContext.
						if (!String.IsNullOrEmpty(blogSite) && mySiteSite != null)
						{
							mySiteSite.Dispose();
						}
					}
					if (aeTrace == 4727)
						break;
				}

				Array.Sort(rowDates);
				Array.Reverse(rowDates);
				// Caps count at the item limit. With paging, the rows shown are at most
				// min(PageSize, rows.Count); for example, 25 posts with PageSize 10 and 10
				// rendered rows show 10.
				if (count > nbrFeedItems)
				{
					count = nbrFeedItems;
				}
				int nbrToshow = count;
				if (paging && nbrToshow > _PageSize)
				{
					nbrToshow = Math.Min(_PageSize, rows.Count);
				}
				if (trace)
					dmp += "<li>Process toplines=" + nbrToshow + "|nbrRows=" + rows.Count;
				for (int t = 0; t < nbrToshow; t++ )
				{
					// The row index after "|" picks the stored HTML, so rows appear newest first
					// whatever site collection they came from.
					int posN = rowDates[t].IndexOf("|");
					int k = int.Parse(rowDates[t].Substring(posN+1));
					if (trace)
						dmp += "<br>- k=" + k;
					if (t == 0)
					{
						lit += rows[k].ToString().Replace(topline, "");
					}
					else
					{
						lit += rows[k].ToString().Replace(topline, "border-top:1px solid silver");
					}
				}
				lit += "</table>";
				if (globalFooter)
				{
					lit += footer.Substring(1);
				}

				if (count == 0)
				{
					lit += "No posts found.";
				}
				else
				{
					#region Render Popup Script
					if (SPVersion >= 15)
					{
						lit += "<script type=\"text/javascript\">\n";
						lit += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
						lit += "</script>\n";
					}
					#endregion Render Popup Script

					#region Pager
					if (paging && count > _PageSize && _PageSize > 0)
					{
                        // page1 is one-based and page2 is the rounded-up page count: 25 posts with
                        // PageSize 10 give (24)/10+1 = 3. The buttons are disabled on the first
                        // and last pages.
                        int page1 = pageNbr + 1, page2 = (count - 1) / _PageSize + 1;
						if (pageNbr == 0)
						{
							prev.Enabled = false;
						}
						if (page1 >= page2)
						{
							next.Enabled = false;
						}
						pager.Text = " Page " + page1 + " of " + page2 + "&nbsp;";
						EnsureChildControls();
						StringWriter str = new StringWriter();
						HtmlTextWriter htmlwriter = new HtmlTextWriter(str);
						// Renders the prev button, page text, next button and hidden field into a
						// string, so the pager ends up inside lit after the table.
						RenderChildren(htmlwriter);
						lit += htmlwriter.InnerWriter.ToString();
					}
					#endregion pager
				}
				if (!String.IsNullOrEmpty(cssStyle))
				{
					lit += "<style>" + cssStyle + "</style>";
				}
			}
			catch (Exception err)
			{
				// Any exception in the main block discards all collected output and shows only the
				// message; the stack trace goes to the trace list.
				lit = "Error: " + err.Message;
				dmp += "<li>" + err.StackTrace;
			}
			writer.Write(lit);
			if (trace)
			{
				writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
			}
		}
	}
}

/*
 * Tests the blog rollup part end to end on served pages: each test builds a Site from attribute
 * text for the part plus optional setting name and value pairs, requests or posts back pages, and
 * checks the returned HTML. The helpers at the end use regular expressions to pull out the part's
 * markup, post titles, picture sources and pager link states, so most assertions compare title
 * lists in rendered order. Some tests change the content through Site.Content or write files under
 * Site.Dir between requests, so the order of their calls matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace TelvoTor.Tests
{
    // Tests of the web part, each through a real page of a hosted copy of example/.
    public class SelneTorTests
    {
        /// <summary>
        /// Title shared by default posts in more than one blog of the test content, so one expected
        /// list can hold it twice, as in the Category='!Tech' case.
        /// </summary>
        const string Welcome = "Welcome to your Blog!";

        [Fact]
        public void RollsUpTheNewestPostsOfAllBlogs()
        {
            string page = new Site().Get();
            // With no attributes the part shows exactly these five posts, in this order.
            Assert.Equal(new[] { "Release 2.0", "Trip to the mountains", "Quarterly results", "Code review tips", "Office move" }, Titles(page));
            // A post links to its blog's display form, with the requesting page URL-encoded as
            // Source; the first title also gets the extra AEBLitemtitlenew class.
            Assert.Contains("<a href='/blogs/bob/Lists/Posts/Post.aspx?ID=2&Source=%2fDefault.aspx'><strong><span class='AEBLitemtitle AEBLitemtitlenew'", page);
            Assert.Contains("<span class='AEBLitemtitle' style=''>Office move</span></strong></a><br/>", page);
            // The body is cut, ended with "..." and followed by a read-more link to the same form
            // URL as the title.
            Assert.Contains("in the last months. Read the... <a href='/blogs/bob/Lists/Posts/Post.aspx?ID=2&Source=%2fDefault.aspx'>(read more)</a>", page);
            // At most one shown post a blog: Alice's future post is hidden and does not count.
            Assert.Equal(new[] { "Release 2.0", "Trip to the mountains", "Quarterly results" }, Titles(new Site("NbrItemsPerList='1'").Get()));
            // The page's own query string is kept in Source and encoded with it:
            // Default.aspx?a=1&b='x becomes Default.aspx%3fa%3d1%26b%3d%27x.
            Assert.Contains("?ID=2&Source=%2fDefault.aspx%3fa%3d1%26b%3d%27x'>", new Site().Get("Default.aspx", "a=1&b='x"));
        }

        [Fact]
        public void CutsHtmlBodiesAndClosesTheirTags()
        {
            // SuppressHtml='false' keeps the bodies' markup instead of plain text.
            string page = new Site("SuppressHtml='false'").Get();
            Assert.Contains("<p>Release <b>2.0</b> is out.", page);
            // The cut body keeps its text up to the cut and closes its open tags before the link:
            // </p> for the first post, </p></div> for Alice's post.
            Assert.Matches("Read the[^<]*</p><a href='/blogs/bob/Lists/Posts/Post.aspx\\?ID=2[^']*'>\\(read more\\)</a>", page);
            Assert.Contains("<b>old hut</b> on Saturday", page);
            Assert.Contains("worth every step... </p></div><a href='/blogs/alice", page);
        }

        /// <summary>
        /// Each case also sets NbrItems='9', so only the filter limits the list; ';' joins values
        /// and a leading '!' excludes them, as the alice and Tech cases show.
        /// </summary>
        [Theory]
        [InlineData("IncludeBlogs='blogs/alice;news/blog'", "Trip to the mountains|Quarterly results|Office move|" + Welcome + "|Old notes")]
        [InlineData("IncludeBlogs='!blogs/alice'", "Release 2.0|Quarterly results|Code review tips|Office move|" + Welcome)]
        [InlineData("Category='Tech'", "Release 2.0|Code review tips")]
        [InlineData("Category='Tech;Travel'", "Release 2.0|Trip to the mountains|Code review tips")]
        [InlineData("Category='!Tech'", "Trip to the mountains|Quarterly results|Office move|" + Welcome + "|" + Welcome + "|Old notes")]
        [InlineData("SuppressDefaultPosts='true' Expires='30' NbrItemsPerList='9'", "Release 2.0|Trip to the mountains|Quarterly results|Code review tips|Office move")]
        public void FiltersBlogsCategoriesAndOldPosts(string filter, string titles)
        {
            // titles holds the expected titles in order, separated by '|'.
            Assert.Equal(titles.Split('|'), Titles(new Site("NbrItems='9' " + filter).Get()));
        }

        [Theory]
        [InlineData(5, 3)]
        [InlineData(4, 2)]
        public void PagesThroughEveryPostOnce(int items, int pages)
        {
            // PageSize='2' splits 5 posts into 3 pages (2, 2, 1) and 4 posts into 2 pages.
            Site site = new Site("NbrItems='" + items + "' PageSize='2'");
            string page = site.Get();
            var seen = new List<string>();
            for (int n = 1; n <= pages; n++)
            {
                Assert.Contains("Page " + n + " of " + pages, page);
                // The previous link has an href only from page 2 on, and the next link only before
                // the last page.
                Assert.Equal(n > 1, LinkEnabled(page, "AEBLprev"));
                Assert.Equal(n < pages, LinkEnabled(page, "AEBLnext"));
                seen.AddRange(Titles(page));
                if (n < pages)
                    page = site.Click(page, "Rollup$AEBLnext");
            }
            // Paging shows every post once, in the order of the single page that PageSize='0'
            // gives.
            Assert.Equal(Titles(new Site("NbrItems='" + items + "' PageSize='0'").Get()), seen);
            // Going back one page and forward again must land on the same last page.
            Assert.Equal(Titles(page), Titles(site.Click(site.Click(page, "Rollup$AEBLprev"), "Rollup$AEBLnext")));
        }

        [Fact]
        public void ShowsTheAuthorsPictures()
        {
            Site site = new Site("ShowUserPictures='true' NbrItems='4'");
            string page = site.Get();
            // A user without a picture gets an avatar served through WebResource.axd; it is mapped
            // to "avatar" so the order can be compared.
            Assert.Equal(new[] { "avatar", "/images/alice.jpg", "avatar", "/_w/carol.jpg" }, Pictures(page).Select(p => p.StartsWith("/WebResource.axd") ? "avatar" : p));
            string[] avatar = Pictures(page)[0].Substring(1).Split('?');
            // Splits the avatar URL into path and query and requests it, which must answer 200.
            site.Get(avatar[0], avatar[1]);
            Assert.Equal(200, site.Status);
        }

        /// <summary>
        /// setting and value are one extra setting given to Site; pictures lists the expected
        /// sources in order, separated by '|'.
        /// </summary>
        [Theory]
        [InlineData("ShowUserPictures='true' Options='userphoto=1' DefaultThumbnail='/img/d.png;size=t'", "AEBL_ImagePath", "/pics",
            "/img/d.png|/_layouts/15/userphoto.aspx?size=S&accountname=alice@example.com|/img/d.png|/pics/_t/carol_jpg.jpg")]
        [InlineData("ShowUserPictures='true' Options='userphoto=0' DefaultThumbnail='/img/d.png;size=32'", "AEBL_ThumbnailSize", "t",
            "/img/d.png|/images/alice.jpg|/img/d.png|/_w/carol.jpg")]
        [InlineData("ShowBlogIcon='true'", "AEBL_ExtractImage", "",
            "/images/bob-blog.png|/images/alice-blog.png|/images/news.png|/images/bob-blog.png")]
        [InlineData("DefaultThumbnail='/img/d.png;embedded'", "AEBL_ExtractImage", "",
            "/img/d.png|/images/peak.jpg|/img/d.png|/img/d.png")]
        [InlineData("", "AEBL_ExtractImage", "1", "/images/peak.jpg")]
        public void TakesPicturesFromTheirSources(string attributes, string setting, string value, string pictures)
        {
            // In the first case userphoto=1 builds an accountname URL for Alice, and the image
            // path with thumbnail size t turns /_w/carol.jpg into /pics/_t/carol_jpg.jpg.
            Assert.Equal(pictures.Split('|'), Pictures(new Site("NbrItems='4' " + attributes, setting, value).Get()));
        }

        [Fact]
        public void WritesThePostFooterHeaderAndStyles()
        {
            string page = new Site("NbrItems='3' ShowBlogName='true' ShowAuthor='true' ShowPresence='true' ShowUserPictures='true' ShowComments='true' ShowCategory='true'").Get();
            // The footer starts with the linked blog title, then a presence image whose onload
            // passes the author's e-mail to IMNRC.
            Assert.Contains("<a href='/blogs/bob'>Bob&#39;s Blog</a> | <span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('bob@example.com')\"", page);
            // After the author come the time since posting, the comment count (4) with its icon
            // and the categories joined by ", ".
            Assert.Matches("</span>Bob Brown \\| 4 hours ago \\| <nobr><img src='/WebResource.axd[^']*' title='Comments'> 4</nobr><br/>Category: Tech, Releases<br/><br/>", page);

            // Here the date is written in the AEBL_DateFormat format instead of a time delta;
            // Header opens the table, whose style comes from BGColor, and AEBL_TitleStyle styles
            // the titles.
            page = new Site("NbrItems='2' ShowTimeDelta='false' Options='newflag=0' Header='<b>Blogs</b>' BGColor='color:red'",
                "AEBL_DateFormat", "yyyy-MM-dd", "AEBL_TitleStyle", "color:blue").Get();
            Assert.Contains("style='color:red'><tr><td colspan=2><b>Blogs</b></td></tr>", page);
            Assert.Contains("<span class='AEBLitemtitle' style='color:blue'>Trip to the mountains", page);
            // The second post was published one day ago, so its date is yesterday's in that
            // format.
            Assert.Contains("(read more)</a></p>" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + "<br/><br/>", page);

            page = new Site("NbrItems='2' Footer='<i>Shared</i>'").Get();
            // A Footer without '@' follows each post: two posts, two footers.
            Assert.Equal(2, Regex.Matches(page, "\\(read more\\)</a></p><i>Shared</i></td>").Count);

            // A leading '@' writes the footer once after the table; AEBL_SuppressTitle 1 renders
            // no titles.
            page = new Site("NbrItems='2' Footer='@<i>Once</i>'", "AEBL_SuppressTitle", "1").Get();
            Assert.Empty(Titles(page));
            Assert.Contains("1 day ago<br/><br/></td></tr></table><i>Once</i>", page);
        }

        [Fact]
        public void RollsUpOtherSiteCollections()
        {
            string[] team = { "Team offsite", "Sprint summary" };
            // SiteName on another site collection rolls up its posts and links to them by absolute
            // URL.
            string page = new Site("SiteName='http://localhost/sites/team' ShowUserPictures='true'").Get();
            Assert.Equal(team, Titles(page));
            Assert.Contains("<a href='http://localhost/sites/team/blog/Lists/Posts/Post.aspx?ID=1&Source=%2fDefault.aspx'>", page);
            Assert.Equal("/images/dave.jpg", Pictures(page)[0]);
            // The same site collection is also reached through a '*' pattern in the AEBL_Site
            // setting.
            Assert.Equal(team, Titles(new Site("", "AEBL_Site", "http://localhost/sites/*").Get()));
            Site many = new Site("NbrItems='2' NbrItemsPerList='300' PageSize='0'", "AEBL_Site", "http://localhost/sites/*");
            // Adds 200 older posts to the last list of the content; the page must still show the
            // two team posts and no Web Error.
            many.Content(farm => farm.Descendants("List").Last().Add(Enumerable.Range(3, 200).Select(n => new XElement("Item",
                new XAttribute("ID", n), new XAttribute("Title", "Post " + n), new XAttribute("Author", "1"), new XAttribute("PublishedDate", -10 - n), "."))));
            page = many.Get();
            Assert.Equal(team, Titles(page));
            Assert.DoesNotContain("Web Error", page);
            // Two site collections joined by ';' give the posts of both, ordered together.
            Assert.Equal(new[] { "Release 2.0", "Trip to the mountains", "Quarterly results", "Team offsite", "Sprint summary" },
                Titles(new Site("SiteName='http://localhost/sites/team;http://localhost/'").Get()));
            // An unknown web shows its error message in the page instead of posts.
            Assert.Contains("Error: There is no Web named \"/sites/none\".", new Site("SiteName='http://localhost/sites/none'").Get());

            Site site = new Site();
            // On the news page SubsitesOnly='true' limits the rollup to the news web and below.
            site.Page("news/Default.aspx", "SubsitesOnly='true'");
            Assert.Equal(new[] { "Quarterly results", "Office move" }, Titles(site.Get("news/Default.aspx")));
        }

        [Fact]
        public void KeepsSiteAndUserDataInTheCache()
        {
            Site site = new Site("CacheDuration='10' ShowUserPictures='true' NbrItems='2'");
            // Fresh.aspx shows the same posts but with a cache duration of 0, so the two pages can
            // be compared after a change.
            site.Page("Fresh.aspx", "CacheDuration='0' ShowUserPictures='true' NbrItems='2'");
            site.Get();
            // Adds a new post for Alice and changes her picture after the first request has filled
            // the cache.
            site.Content(farm =>
            {
                XElement alice = farm.Descendants("Web").First(w => (string)w.Attribute("Url") == "/blogs/alice");
                alice.Element("List").Add(new XElement("Item", new XAttribute("ID", "5"), new XAttribute("Title", "Just in"),
                    new XAttribute("Author", "1"), new XAttribute("PublishedDate", "-0.01"), "<p>New.</p>"));
                farm.Descendants("User").First().SetAttributeValue("Picture", "/images/alice2.jpg");
            });
            string cached = site.Get(), fresh = site.Get("Fresh.aspx");
            // Default.aspx still shows the cached posts and the old picture, while Fresh.aspx
            // already shows the new post and picture.
            Assert.Equal(new[] { "Release 2.0", "Trip to the mountains" }, Titles(cached));
            Assert.Equal("/images/alice.jpg", Pictures(cached)[1]);
            Assert.Equal(new[] { "Just in", "Release 2.0" }, Titles(fresh));
            Assert.Equal("/images/alice2.jpg", Pictures(fresh)[0]);
        }

        [Fact]
        public void ReadsItsOptions()
        {
            // Options holds several name=value entries separated by '|'; trace=1 lists each option
            // and the CAML query in the page.
            Site site = new Site("ShowUserPictures='true' NbrItems='9' Options='trace=1|imageborder=0|css=.AEBLpager{color:red}'", "AE_NewFlag", "30");
            string page = site.Get();
            Assert.Contains("<li>Option trace=1<li>Option imageborder=0", page);
            Assert.Contains("<li>CAML=[OrderBy]", page);
            // imageborder=0 leaves the border out of the picture's style.
            Assert.Contains("<img style='margin-top:3px' width=48 src='/images/alice.jpg'>", page);
            Assert.Contains("<style>.AEBLpager{color:red}</style>", page);
            // With AE_NewFlag 30 even the fifth post gets the new flag, and with
            // Options='newflag=1' it does not.
            Assert.Contains("<span class='AEBLitemtitle AEBLitemtitlenew' style=''>Office move", page);
            Assert.Contains("<span class='AEBLitemtitle' style=''>Office move", new Site("Options='newflag=1'", "AE_NewFlag", "30").Get());
            // With this AEtrace value in the query, the part renders nothing.
            Assert.Equal("", Part(site.Get("Default.aspx", "AEtrace=4712")));
        }

        [Fact]
        public void EvaluationCountsDownFromTheStoredInstallDate()
        {
            Site site = new Site();
            string file = Path.Combine(site.Dir, "App_Data", "Personalization_Rollup.xml");
            // The first request in edit mode stores an install date in the part's personalization
            // file; later requests leave that file unchanged.
            Assert.Contains("30 day Evaluation period: 30 days left", site.Get("Default.aspx", "edit=1"));
            string stored = File.ReadAllText(file);
            site.Get();
            Assert.Equal(stored, File.ReadAllText(file));

            // An install date 10.5 days back gives 30 − 10.5 = 19.5, shown as 20 days left.
            File.WriteAllText(file, "<Part InstallDate='" + DateTime.Now.AddDays(-10.5).ToString(CultureInfo.InvariantCulture) + "' />");
            Assert.Contains("30 day Evaluation period: 20 days left", site.Get("Default.aspx", "edit=1"));
            // An install date long past ends the evaluation, and no posts are rendered.
            File.WriteAllText(file, "<Part InstallDate='01/01/2020 10:00:00' />");
            string page = site.Get();
            Assert.Contains("30 day Evaluation period has expired!<br><b>", page);
            Assert.DoesNotContain("AEBlogContainer", page);
        }

        [Fact]
        public void RefusesAWrongKeyFromEverySource()
        {
            string wrong = "AEBL-2-100-200-11-5";
            // The wrong key comes from the LicenseKey attribute, the AEBL setting, the AEWB
            // setting and, for the fourth site, License.txt in the Features folder.
            var sites = new[] { new Site("LicenseKey='" + wrong + "'"), new Site("", "AEBL", wrong), new Site("", "AEWB", "AEWB-0-1-2-3-4"), new Site() };
            Directory.CreateDirectory(Path.Combine(sites[3].Dir, "Features", "TelvoTor"));
            File.WriteAllText(Path.Combine(sites[3].Dir, "Features", "TelvoTor", "License.txt"), wrong);
            foreach (Site site in sites)
            {
                string page = site.Get();
                Assert.Contains("Invalid License Key<br><b>", page);
                Assert.DoesNotContain("AEBlogContainer", page);
            }
            // A refused key from a setting leaves no personalization file behind.
            Assert.False(File.Exists(Path.Combine(sites[1].Dir, "App_Data", "Personalization_Rollup.xml")));
            // A key that is cut short gives License Key Error instead of Invalid License Key.
            Assert.Contains("License Key Error<br><b>", new Site("LicenseKey='AEBL-2'").Get());
        }

        [Fact]
        public void EditModeShowsTheEditorPart()
        {
            string page = new Site().Get("Default.aspx", "edit=1");
            Assert.Contains("<div id=\"Rollup_editorPart\">", page);
            Assert.Contains("&nbsp;&copy; 2017 <a href='http://www.vendor.example/sharepoint'", page);
            Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", page);
            Assert.DoesNotContain("Rollup_editorPart", new Site().Get());
        }

        [Fact]
        public void RendersNothingWhenSwitchedOff()
        {
            // AEdisabled in the query or a title ending in /disabled leaves the part empty, while
            // a filter that matches nothing shows a message.
            Assert.Equal("", Part(new Site().Get("Default.aspx", "AEdisabled=1")));
            Assert.Equal("", Part(new Site("Title='Blogs/disabled'").Get()));
            Assert.Contains("No posts found.", new Site("Category='None'").Get());
        }

        static string Part(string page)
        {
            // Inner content of the div with id Rollup, across lines and trimmed; "" if it is
            // missing.
            return Regex.Match(page, "<div id=\"Rollup\">(.*?)</div>", RegexOptions.Singleline).Groups[1].Value.Trim();
        }

        static bool LinkEnabled(string page, string id)
        {
            // A pager link counts as enabled when its anchor carries an href.
            return Regex.IsMatch(page, "id=\"Rollup_" + id + "\"[^>]*href=");
        }

        static string[] Titles(string page)
        {
            // Text of each title span up to its first inner tag, in page order.
            return Regex.Matches(page, "<span class='AEBLitemtitle[^>]*>([^<]*)<").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        static string[] Pictures(string page)
        {
            // src of the first img in each AEBlogPicture cell, in page order.
            return Regex.Matches(page, "<td class=AEBlogPicture[^>]*><img [^>]*src='([^']*)'").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }
    }
}

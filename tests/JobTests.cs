using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TelvoTor.Tests
{
    public class JobTests
    {
        [Fact]
        public void RollsUpTheNewestPostsOfAllBlogs()
        {
            string page = new Site().Get();
            Assert.Equal(new[] { "Release 2.0", "Trip to the mountains", "Quarterly results", "Code review tips", "Office move" }, Titles(page));
        }

        [Theory]
        [InlineData(5, 3)]
        [InlineData(4, 2)]
        public void PagesThroughEveryPostOnce(int items, int pages)
        {
            Site site = new Site("NbrItems='" + items + "' PageSize='2'");
            string page = site.Get();
            var seen = new System.Collections.Generic.List<string>();
            for (int n = 1; n <= pages; n++)
            {
                Assert.Contains("Page " + n + " of " + pages, page);
                Assert.Equal(n > 1, LinkEnabled(page, "AEBLprev"));
                Assert.Equal(n < pages, LinkEnabled(page, "AEBLnext"));
                seen.AddRange(Titles(page));
                if (n < pages)
                    page = site.Click(page, "Rollup$AEBLnext");
            }
            Assert.Equal(Titles(new Site("NbrItems='" + items + "' PageSize='0'").Get()), seen);
            Assert.Equal(Titles(page), Titles(site.Click(site.Click(page, "Rollup$AEBLprev"), "Rollup$AEBLnext")));
        }

        static bool LinkEnabled(string page, string id)
        {
            return Regex.IsMatch(page, "id=\"Rollup_" + id + "\"[^>]*href=");
        }

        static string[] Titles(string page)
        {
            return Array.ConvertAll(Regex.Matches(page, "<span class='AEBLitemtitle[^>]*>([^<]*)<").Cast<Match>().ToArray(), m => m.Groups[1].Value);
        }
    }
}

using System.Linq;
using System.Xml.Linq;

using BibleGatewayAccess;
using Xunit;

namespace VelbeFen.Tests
{
    /// <summary>
    /// Each job of IBibleGatewayAccess, called as a native client calls it, against the stand-in
    /// site.
    /// </summary>
    [Collection("Gateway site")]
    public class BibleGatewayAccessTests
    {
        private readonly string baseURL;
        private readonly IBibleGatewayAccess gateway = new BibleGatewayAccess.BibleGatewayAccess();

        public BibleGatewayAccessTests(GatewaySiteFixture site)
        {
            baseURL = site.BaseURL;
        }

        private string VersionURL(string abbreviation)
        {
            var versions = XDocument.Parse(gateway.RetrieveVersionsV4(baseURL, "/versions/", "4")).Root.Elements("version");
            return versions.Single(v => (string)v.Attribute("abbreviation") == abbreviation).Attribute("url").Value;
        }

        [Fact]
        public void RetrieveVersionsV4ListsEachVersionWithItsLanguage()
        {
            string xml = gateway.RetrieveVersionsV4(baseURL, "/versions/", "4");

            Assert.StartsWith("<?xml", xml);
            var versions = XDocument.Parse(xml).Root.Elements("version")
                .Select(v => string.Join("|", (string)v.Attribute("language"), (string)v.Attribute("name"), (string)v.Attribute("abbreviation"), (string)v.Attribute("url")));
            Assert.Equal(new[]
            {
                "English (EN)|King James Version|KJV|/versions/King-James-Version-KJV-Bible/",
                "English (EN)|World English Bible|WEB|/versions/World-English-Bible-WEB/",
                "Español (ES)|Reina-Valera 1909|RVR1909|/versions/Reina-Valera-1909-RVR1909-Biblia/",
            }, versions);
        }

        [Fact]
        public void RetrieveBookChapterListV4ListsTheBooksAndChaptersOfTheVersion()
        {
            string xml = gateway.RetrieveBookChapterListV4(baseURL, VersionURL("WEB"), "4");

            var books = XDocument.Parse(xml).Root.Elements("book").ToList();
            Assert.Equal(new[] { "Genesis 50 50", "Psalms 150 150", "John 21 21" },
                books.Select(b => b.Attribute("name").Value + " " + b.Attribute("chapters").Value + " " + b.Elements("chapter").Count()));
            var chapter = books[2].Elements("chapter").ElementAt(2);
            Assert.Equal("3", chapter.Attribute("number").Value);
            Assert.Equal("/passage/?search=John%203&version=WEB", chapter.Attribute("url").Value);
        }
    }
}

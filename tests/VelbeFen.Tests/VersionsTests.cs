using System.Linq;
using System.Xml.Linq;

using Xunit;

namespace VelbeFen.Tests
{
    [Collection("Gateway site")]
    public class VersionsTests
    {
        private readonly GatewaySiteFixture site;

        public VersionsTests(GatewaySiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public void RetrieveVersionsV4ListsEachVersionWithItsLanguage()
        {
            BibleGatewayAccess.IBibleGatewayAccess gateway = new BibleGatewayAccess.BibleGatewayAccess();

            string xml = gateway.RetrieveVersionsV4(site.BaseURL, "/versions/", "4");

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
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

using BibleGatewayAccess;
using GatewayClient;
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
        // The callback and the jump to it live as long as the tests, as a native function would.
        private static readonly List<string> calledBack = new List<string>();
        /// <summary>
        /// The delegate is held in a static field so the garbage collector cannot reclaim it while
        /// native code may still call through callbackPtr.
        /// </summary>
        private static readonly NativeXMLRetrievedCallback callback = page => calledBack.Add(page);
        /// <summary>
        /// Static initialisers run in textual order, so callback is already set when its address is
        /// taken; the int is either the entry point itself or a jump mapped below 2 GiB.
        /// </summary>
        private static readonly int callbackPtr = NativeCallback.Address(callback);

        private readonly string baseURL;
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// gateway object.
        /// </summary>
        private readonly IBibleGatewayAccess gateway = new BibleGatewayAccess.BibleGatewayAccess();

        public BibleGatewayAccessTests(GatewaySiteFixture site)
        {
            baseURL = site.BaseURL;
        }

        /// <summary>
        /// Single throws if the abbreviation is missing or appears twice, which fails the test
        /// instead of quietly picking a wrong version.
        /// </summary>
        private string VersionURL(string abbreviation)
        {
            var versions = XDocument.Parse(gateway.RetrieveVersionsV4(baseURL, "/versions/", "4")).Root.Elements("version");
            return versions.Single(v => (string)v.Attribute("abbreviation") == abbreviation).Attribute("url").Value;
        }

        /// <summary>
        /// chapter is 1-based and picks by position through ElementAt(chapter - 1), so Psalms 23
        /// takes the 23rd chapter element, not one whose number attribute is 23.
        /// </summary>
        private string ChapterURL(string abbreviation, string book, int chapter)
        {
            var books = XDocument.Parse(gateway.RetrieveBookChapterListV4(baseURL, VersionURL(abbreviation), "4")).Root.Elements("book");
            var chapters = books.Single(b => (string)b.Attribute("name") == book).Elements("chapter");
            return chapters.ElementAt(chapter - 1).Attribute("url").Value;
        }

        [Fact]
        public void RetrieveVersionsV4ListsEachVersionWithItsLanguage()
        {
            string xml = gateway.RetrieveVersionsV4(baseURL, "/versions/", "4");

            Assert.StartsWith("<?xml", xml);
            // Each version is flattened to language|name|abbreviation|url, so the whole list and
            // its order are checked in one assertion.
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
            // Each entry joins the name, the chapters attribute and the count of chapter elements;
            // "John 21 21" checks both that John declares 21 chapters and that 21 links are
            // listed.
            Assert.Equal(new[] { "Genesis 50 50", "Psalms 150 150", "John 21 21" },
                books.Select(b => b.Attribute("name").Value + " " + b.Attribute("chapters").Value + " " + b.Elements("chapter").Count()));
            // books[2] is John and ElementAt(2) is its third chapter, so number 3 and a search URL
            // for "John 3" are expected.
            var chapter = books[2].Elements("chapter").ElementAt(2);
            Assert.Equal("3", chapter.Attribute("number").Value);
            Assert.Equal("/passage/?search=John%203&version=WEB", chapter.Attribute("url").Value);
        }

        [Fact]
        public void RetrieveVersesV4GivesTheVersesOfTheChapterWithoutMarkers()
        {
            string xml = gateway.RetrieveVersesV4(baseURL, ChapterURL("KJV", "Genesis", 1), "4");

            var verses = XDocument.Parse(xml).Root.Elements("verse").ToList();
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, verses.Select(v => v.Attribute("number").Value));
            // The verse's Value is the sentence alone, which shows that no verse number is left
            // inside the element.
            Assert.Equal("In the beginning God created the heaven and the earth.", verses[0].Value);
            Assert.Equal("And the earth was without form, and void; and darkness was upon the face of the deep. And the Spirit of God moved upon the face of the waters.", verses[1].Value);
            Assert.Equal("And God said, Let there be light: and there was light.", verses[2].Value);

            // A chapter that the site does not hold gives no verses.
            Assert.Empty(XDocument.Parse(gateway.RetrieveVersesV4(baseURL, ChapterURL("KJV", "Genesis", 2), "4")).Root.Elements());
        }

        [Fact]
        public void RetrieveVersesV4KeepsTheLineBreaksAndIndentsOfPoetry()
        {
            string xml = gateway.RetrieveVersesV4(baseURL, ChapterURL("WEB", "Psalms", 23), "4");

            // The expected strings pin the exact serialisation: CRLF between poetic lines and a
            // tab before an indented line.
            Assert.Contains("<verse number=\"1\">Yahweh is my shepherd;\r\n\tI shall lack nothing.</verse>", xml);
            Assert.Contains("<verse number=\"3\">He restores my soul.\r\nHe guides me in the paths of righteousness for his name’s sake.</verse>", xml);
        }

        [Fact]
        public void CBV4CallsPostTheCleanedPageToTheCallbackAndReturnWhatTheirTwinsReturn()
        {
            string versionURL = VersionURL("KJV"), chapterURL = ChapterURL("KJV", "Psalms", 23);
            // Each tuple pairs a plain call with its callback twin and a class attribute that must
            // appear in the posted page, which shows the right page was passed back.
            var calls = new (Func<string> V4, Func<string> CBV4, string PageClass)[]
            {
                (() => gateway.RetrieveVersionsV4(baseURL, "/versions/", "4"), () => gateway.RetrieveVersionsCBV4(baseURL, "/versions/", "4", callbackPtr), "info-table"),
                (() => gateway.RetrieveBookChapterListV4(baseURL, versionURL, "4"), () => gateway.RetrieveBookChapterListCBV4(baseURL, versionURL, "4", callbackPtr), "chapterlinks"),
                (() => gateway.RetrieveVersesV4(baseURL, chapterURL, "4"), () => gateway.RetrieveVersesCBV4(baseURL, chapterURL, "4", callbackPtr), "passage-text"),
            };
            foreach (var call in calls)
            {
                // The plain call runs before calledBack is cleared, so only pages from the CBV4
                // call are counted.
                string expected = call.V4();
                calledBack.Clear();

                Assert.Equal(expected, call.CBV4());
                // Assert.Single requires exactly one callback for each call.
                string page = Assert.Single(calledBack);
                // The namespace attribute marks the page as the XHTML after cleaning, whose root
                // gets that namespace.
                Assert.Contains("xmlns=\"http://www.w3.org/1999/xhtml\"", page);
                Assert.Contains("class=\"" + call.PageClass + "\"", page);
            }
        }

        [Fact]
        public void InitialiseTrueLeavesTheDumpsOfACallNamedAfterTheMethod()
        {
            string chapterURL = ChapterURL("KJV", "Genesis", 1);
            // The dumps land in the current directory, so the test moves into a fresh temporary
            // directory to see only this call's files.
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string previous = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(directory);
            Directory.SetCurrentDirectory(directory);
            string xml;
            try
            {
                gateway.Initialise(true);
                xml = gateway.RetrieveVersesV4(baseURL, chapterURL, "4");
            }
            finally
            {
                // The finally block turns debug off and restores the directory even if the call
                // throws, because both would otherwise carry over into later tests.
                gateway.Initialise(false);
                Directory.SetCurrentDirectory(previous);
            }

            // Ordinal sorting fixes the order of the four names whatever the culture; the dumps
            // are named RetrieveVerses, not RetrieveVersesV4.
            Assert.Equal(new[] { "RetrieveVersesOutput.xml", "RetrieveVersesPreTidyHTML.html", "RetrieveVersesPreXMLTransform.xml", "RetrieveVersesRawHTML.html" },
                Directory.GetFiles(directory).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal(xml, File.ReadAllText(Path.Combine(directory, "RetrieveVersesOutput.xml")));
            Directory.Delete(directory, true);
        }

        [Fact]
        public void TheThreeStylesheetsComeBack()
        {
            var stylesheets = new[] { gateway.GetVersionTransformXML(), gateway.GetChapterTransformXML(), gateway.GetVerseTransformXML() };
            var roots = new[] { "<versions>", "<books>", "<verses>" };
            for (int i = 0; i < stylesheets.Length; i++)
            {
                // Load throws on a stylesheet that does not compile, so a load that returns is the
                // validity check.
                new XslCompiledTransform().Load(XmlReader.Create(new StringReader(stylesheets[i])));
                Assert.Contains(roots[i], stylesheets[i]);
            }
        }

        [Fact]
        public void TheNonV4EntryPointsReturnOnlyTheDeclaration()
        {
            // The URLs are written out literally here because these entry points return only the
            // declaration and their content is never inspected.
            Assert.All(new[]
            {
                gateway.RetrieveVersions(baseURL, "/versions/", "4"),
                gateway.RetrieveVersionsCB(baseURL, "/versions/", "4", callbackPtr),
                gateway.RetrieveBookChapterList(baseURL, "/versions/King-James-Version-KJV-Bible/", "4"),
                gateway.RetrieveBookChapterListCB(baseURL, "/versions/King-James-Version-KJV-Bible/", "4", callbackPtr),
                gateway.RetrieveVerses(baseURL, "/passage/?search=Genesis%201&version=KJV", "4"),
                gateway.RetrieveVersesCB(baseURL, "/passage/?search=Genesis%201&version=KJV", "4", callbackPtr),
            }, xml => Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", xml));
        }

        [Fact]
        public void APageThatCannotBeHadGivesAnEmptyString()
        {
            // An unknown version yields an empty string, not an exception and not a bare
            // declaration.
            Assert.Equal("", gateway.RetrieveVersesV4(baseURL, "/passage/?search=Genesis%201&version=NONE", "4"));
        }
    }
}

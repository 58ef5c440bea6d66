/*
 * Fetches Bible Gateway web pages for a COM client, rewrites their HTML into well-formed XHTML,
 * and runs an embedded XSLT over it to produce versions, book and chapter lists, or verse XML.
 * Each public Retrieve*V4 method joins a base URL and a relative URL, then passes the result to
 * GetHTMLPage. That method downloads the page, strips or renames the markup the later steps can't
 * handle, runs TidyNet, and returns the cleaned text. TransformXMLPage then applies one of three
 * lazily compiled transforms. The CB V4 variants also set a static native callback for the
 * duration of their call, so the cleaned XHTML is pushed to the client before the XML is returned.
 * All state is static, including the HttpClient, the cached transforms, the debug flag and the
 * callback slot, so every instance shares it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using TidyNet;
using System.Net.Http;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.InteropServices;

namespace BibleGatewayAccess
{
    // The following delegate references the method through which the xml data is returned back to the client
    public delegate void NativeXMLRetrievedCallback([MarshalAs(UnmanagedType.LPWStr)]string strParam);

    /// <summary>
    /// COM-visible contract for the client. Each retrieval comes in four forms: plain or callback,
    /// each with or without the V4 suffix.
    /// </summary>
    [ComVisible(true)]
    [Guid("0A20C175-DF1C-47B4-9026-B36829D99C83")]
    public interface IBibleGatewayAccess
    {
        /// <summary>
        /// Sets the shared debug flag that switches on dump files in the working directory.
        /// </summary>
        void Initialise(Boolean debugMode);

        string GetVersionTransformXML();
        string GetChapterTransformXML();
        string GetVerseTransformXML();

        // Non call-back versions (retrieve data and return as a string)
        string RetrieveVersions(string baseURL, string infoURL, string appVersion);
        /// <summary>
        /// In the class below, only the V4 forms fetch a page; the unsuffixed forms return just the
        /// bare XML declaration.
        /// </summary>
        string RetrieveVersionsV4(string baseURL, string infoURL, string appVersion);
        string RetrieveBookChapterList(string baseURL, string versionURL, string appVersion);
        string RetrieveBookChapterListV4(string baseURL, string versionURL, string appVersion);
        string RetrieveVerses(string baseURL, string chapterURL, string appVersion);
        string RetrieveVersesV4(string baseURL, string chapterURL, string appVersion);

        // Call back versions (retrieve data and post xml back via callback)
        string RetrieveVersionsCB(string baseURL, string infoURL, string appVersion, int callbackPtr);
        /// <summary>
        /// callbackPtr is a native function pointer passed as an int. The V4 implementation
        /// converts it to a NativeXMLRetrievedCallback delegate.
        /// </summary>
        string RetrieveVersionsCBV4(string baseURL, string infoURL, string appVersion, int callbackPtr);
        string RetrieveBookChapterListCB(string baseURL, string versionURL, string appVersion, int callbackPtr);
        string RetrieveBookChapterListCBV4(string baseURL, string versionURL, string appVersion, int callbackPtr);
        string RetrieveVersesCB(string baseURL, string chapterURL, string appVersion, int callbackPtr);
        string RetrieveVersesCBV4(string baseURL, string chapterURL, string appVersion, int callbackPtr);
    }

    [ComVisible(true)]
    [Guid("4E0BB9C7-FDBA-411F-9491-62DB06A96EC2")]
    [ClassInterface(ClassInterfaceType.None)]
    public class BibleGatewayAccess : IBibleGatewayAccess
    {
        /// <summary>
        /// One HttpClient is shared by every request instead of being created per call.
        /// </summary>
        private static HttpClient httpClient = new HttpClient();

        // Store datatype with pointer to function used to return XML to client
        static NativeXMLRetrievedCallback xmlRetrievedFcnPtr = null;

        // Store datatype with pointer to function used to return status messages to client
        static NativeStatusCallback statusCallbackFcnPtr = null;

        /// <summary>
        /// Set only by Initialise. When true, GetHTMLPage and TransformXMLPage write intermediate
        /// files named after the calling method, such as "RetrieveVersesRawHTML.html".
        /// </summary>
        private static bool debugMode = false;
        /// <summary>
        /// Every logging branch opens this file in append mode and closes it right after writing.
        /// </summary>
        private static String Log_File_Name = "C:\\Apps\\BibleGateway.log";
        /// <summary>
        /// Nothing shown sets this to true, so each logging block is skipped unless it is changed
        /// here.
        /// </summary>
        private static bool enableLogging = false;

        /// <summary>
        /// Only an XML declaration with no root element; the unsuffixed methods return it as their
        /// answer.
        /// </summary>
        private static string EmptyXMLResponse = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

        /// <summary>
        /// Caches for the three compiled stylesheets. Each stays null until its property below
        /// first loads it, and then it is reused.
        /// </summary>
        private static XslCompiledTransform xsltVersion;
        private static XslCompiledTransform xsltBookChapter;
        private static XslCompiledTransform xsltVerse;

        /// <summary>
        /// Compiles the version stylesheet from the string resource on first use and caches it.
        /// Later calls return the same instance without parsing it again.
        /// </summary>
        private static XslCompiledTransform VersionTransform
        {
            get
            {
                if (xsltVersion == null)
                {
                    var transform = new XslCompiledTransform();

                    var resource = VelbeFen.Properties.Resources.GatewayVersionTransform;
                    MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(resource));

                    // The resource string is turned into UTF-8 bytes and read back through an
                    // XmlReader, because XslCompiledTransform.Load takes a reader here rather than
                    // a raw string.
                    var reader = XmlReader.Create(stream);
                    transform.Load(reader);
                    reader.Close();
                    stream.Close();
                    xsltVersion = transform;
                }

                return xsltVersion;
            }
        }

        /// <summary>
        /// Same lazy load-and-cache pattern as VersionTransform, using the chapter resource.
        /// </summary>
        private static XslCompiledTransform BookChapterTransform
        {
            get
            {
                if (xsltBookChapter == null)
                {
                    var transform = new XslCompiledTransform();

                    var resource = VelbeFen.Properties.Resources.GatewayChapterTransform;
                    MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(resource));

                    var reader = XmlReader.Create(stream);
                    transform.Load(reader);
                    reader.Close();
                    stream.Close();
                    xsltBookChapter = transform;
                }

                return xsltBookChapter;
            }
        }

        /// <summary>
        /// Same lazy load-and-cache pattern, using the verse resource.
        /// </summary>
        private static XslCompiledTransform VerseTransform
        {
            get
            {
                if (xsltVerse == null)
                {
                    var transform = new XslCompiledTransform();

                    var resource = VelbeFen.Properties.Resources.GatewayVerseTransform;
                    MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(resource));

                    var reader = XmlReader.Create(stream);
                    transform.Load(reader);
                    reader.Close();
                    stream.Close();
                    xsltVerse = transform;
                }

                return xsltVerse;
            }
        }

        /// <summary>
        /// Replaces every occurrence of pattern, ignoring case. Both strings are upper-cased only
        /// to find positions, while the output copies characters from the original. Text between
        /// matches is copied into a char buffer, followed by the replacement.
        /// </summary>
        private static string ReplaceEx(string original, string pattern, string replacement)
        {
            int count, position0, position1;
            count = position0 = position1 = 0;
            string upperString = original.ToUpper();
            string upperPattern = pattern.ToUpper();
            // Sizes the buffer for the worst case of non-overlapping matches. For a 10-char
            // original, the pattern "<nav" (4) and the replacement "<span" (5): inc = (10/4)*(5-4)
            // = 2, so the buffer holds 12. A shorter replacement gives a negative inc, clamped to
            // 0.
            int inc = (original.Length / pattern.Length) * (replacement.Length - pattern.Length);
            char[] chars = new char[original.Length + Math.Max(0, inc)];
            while ((position0 = upperString.IndexOf(upperPattern, position1)) != -1)
            {
                for (int i = position1; i < position0; ++i)
                    chars[count++] = original[i];
                for (int i = 0; i < replacement.Length; ++i)
                    chars[count++] = replacement[i];
                position1 = position0 + pattern.Length;
            }
            // position1 stays 0 only when nothing matched, so the original string is returned as
            // is. Trace: "a<c2>b" with "<c2>"→"" matches at 1, copies "a", sets position1 to 5,
            // then copies "b", giving "ab".
            if (position1 == 0)
                return original;
            for (int i = position1; i < original.Length; ++i)
                chars[count++] = original[i];
            return new string(chars, 0, count);
        }

        /// <summary>
        /// Downloads a page and turns it into XHTML text through a series of string edits and a
        /// Tidy pass. The result, or "" on any exception, goes to TransformXMLPage. methodName only
        /// names the debug dump files.
        /// </summary>
        private static async Task<string> GetHTMLPage(String webpageURL, string methodName)
        {
            if (enableLogging)
            {
                StreamWriter w = new StreamWriter(File.Open(Log_File_Name, FileMode.Append));
                w.WriteLine("Get HTML Page: " + webpageURL);
                w.Close();
            }

            string retPage = "";
            try
            {
                StringBuilder sb = new StringBuilder();

                // Allows TLS 1.0 through 1.2 process-wide and hooks ValidateServerCertificate into
                // server certificate checks before the request is made.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;

                // The async fetch is awaited here, but every caller blocks on the task with
                // GetAwaiter().GetResult().
                string html = await httpClient.GetStringAsync(webpageURL);

                // These three case-insensitive removals run before any structural edit, so the
                // later steps never see these fragments.
                html = ReplaceEx(html, "<flush-right/>", "");
                html = ReplaceEx(html, "<c2>", "");
                html = ReplaceEx(html, "</a>    </a>", "</a>");


                // Dumps the raw download, after the three removals above, next to the process's
                // working directory.
                if (debugMode)
                {
                    StreamWriter w = new StreamWriter(methodName + "RawHTML.html");
                    w.Write(html);
                    w.Close();
                }

                // Process version page
                int start = html.IndexOf("<head>");
                int end = 0;
                if (start >= 0)
                {
                    end = html.IndexOf("</head>", start);
                    int endLength = "</head>".Length;

                    // If there is no "</head>", the cut ends at "<body" with endLength 0, so the
                    // body tag itself is kept. With neither tag present, end is -1.
                    if (end < 0)
                    {
                        end = html.IndexOf("<body", start);
                        endLength = 0;
                    }

                    // Remove head element and replace with simple clean one
                    sb.Length = 0;
                    // When "<head>" directly follows a '>', that character is kept so the
                    // preceding tag stays intact. Otherwise the single character before it is
                    // dropped. A page that begins exactly with "<head>" would make the index -1
                    // and throw.
                    if (html.Substring(start - 1, 1).Equals(">"))
                    {
                        sb.Append(html.Substring(0, start));
                    }
                    else
                    {
                        sb.Append(html.Substring(0, start - 1));
                    }
                    // The replacement head holds only a UTF-8 charset and a title. Everything that
                    // was between "<head>" and its end is dropped.
                    sb.Append("\n<head><meta charset='utf-8'><title>Bible Versions</title></head>");
                    sb.Append(html.Substring(end + endLength));
                    html = sb.ToString();
                }

                // Renames these elements to div or span, case-insensitively. Because only the tag
                // prefix is matched, any element whose name starts with "header", "section", "nav"
                // and so on is renamed too.
                html = ReplaceEx(html, "<header", "<div");
                html = ReplaceEx(html, "</header>", "</div>");

                html = ReplaceEx(html, "<section", "<div");
                html = ReplaceEx(html, "</section>", "</div>");

                html = ReplaceEx(html, "<footer", "<div");
                html = ReplaceEx(html, "</footer>", "</div>");

                html = ReplaceEx(html, "<nav", "<span");
                html = ReplaceEx(html, "</nav>", "</span>");

                html = ReplaceEx(html, "<figure", "<span");
                html = ReplaceEx(html, "</figure>", "</span>");

                html = ReplaceEx(html, "<crossreference", "<span");
                html = ReplaceEx(html, "</crossreference>", "</span>");

                // Removes this attribute text wherever it appears, leaving the rest of the tag in
                // place.
                html = ReplaceEx(html, "title=\"audio\"", "");

                
                // Cuts from one character before each "document.write" through the next ");". The
                // search restarts from the top after each cut, until none is left.
                start = html.IndexOf("document.write");
                while (start >= 0)
                {
                    end = html.IndexOf(");", start);
                    sb.Length = 0;
                    sb.Append(html.Substring(0, start - 1));
                    sb.Append(html.Substring(end + ");".Length));
                    html = sb.ToString();

                    start = html.IndexOf("document.write");
                }
                

                // Whole script blocks are removed with their content, one per pass, and the search
                // restarts from the top each time.
                start = html.IndexOf("<script", System.StringComparison.CurrentCultureIgnoreCase);
                while (start >= 0)
                {
                    // The closing tag is matched without regard to case, like the opening one. If
                    // there is no closing tag, end is -1 and the Substring lands inside the page.
                    // A '>' just before the script is kept, as in the svg step below.
                    end = html.IndexOf("</script>", start, System.StringComparison.CurrentCultureIgnoreCase);
                    sb.Length = 0;
                    if (html.Substring(start - 1, 1).Equals(">"))
                    {
                        sb.Append(html.Substring(0, start));
                    }
                    else
                    {
                        sb.Append(html.Substring(0, start - 1));
                    }
                    sb.Append(html.Substring(end + "</script>".Length));
                    html = sb.ToString();

                    start = html.IndexOf("<script", System.StringComparison.CurrentCultureIgnoreCase);
                }


                // svg blocks and their content are removed the same way as scripts.
                start = html.IndexOf("<svg", System.StringComparison.CurrentCultureIgnoreCase);
                while (start >= 0)
                {
                    end = html.IndexOf("</svg>", start, System.StringComparison.CurrentCultureIgnoreCase);
                    sb.Length = 0;
                    if (html.Substring(start - 1, 1).Equals(">"))
                    {
                        sb.Append(html.Substring(0, start));
                    }
                    else
                    {
                        sb.Append(html.Substring(0, start - 1));
                    }
                    sb.Append(html.Substring(end + "</svg>".Length));
                    html = sb.ToString();

                    start = html.IndexOf("<svg", System.StringComparison.CurrentCultureIgnoreCase);
                }


                // symbol blocks are removed with the same boundary rule for the character before
                // the tag.
                start = html.IndexOf("<symbol", System.StringComparison.CurrentCultureIgnoreCase);
                while (start >= 0)
                {
                    end = html.IndexOf("</symbol>", start, System.StringComparison.CurrentCultureIgnoreCase);
                    sb.Length = 0;
                    if (html.Substring(start - 1, 1).Equals(">"))
                    {
                        sb.Append(html.Substring(0, start));
                    }
                    else
                    {
                        sb.Append(html.Substring(0, start - 1));
                    }
                    sb.Append(html.Substring(end + "</symbol>".Length));
                    html = sb.ToString();

                    start = html.IndexOf("<symbol", System.StringComparison.CurrentCultureIgnoreCase);
                }


                // Removes any embedded "<?xml ... ?>" processing instruction, up to the first "?>"
                // after it.
                start = html.IndexOf("<?xml ", System.StringComparison.CurrentCultureIgnoreCase);
                while (start >= 0)
                {
                    end = html.IndexOf("?>", start, System.StringComparison.CurrentCultureIgnoreCase);
                    sb.Length = 0;
                    if (html.Substring(start - 1, 1).Equals(">"))
                    {
                        sb.Append(html.Substring(0, start));
                    }
                    else
                    {
                        sb.Append(html.Substring(0, start - 1));
                    }
                    sb.Append(html.Substring(end + "?>".Length));
                    html = sb.ToString();

                    start = html.IndexOf("<?xml ", System.StringComparison.CurrentCultureIgnoreCase);
                }


                // Rebuilds the page, replacing each "<versenum" opening tag with <sup
                // class="versenum">N</sup>. N is taken from the text between the first '[' and the
                // first ']' found after the tag start. For example, a tag whose href ends in "[3]"
                // becomes <sup class="versenum">3</sup>.
                string startText = "<versenum";
                start = html.IndexOf(startText);
                int lastEnd = 0;
                string verseNumber = "1";
                sb.Length = 0;
                while (start >= 0)
                {
                    sb.Append(html.Substring(lastEnd, start - lastEnd));

                    // retrieve verse number
                    var tagEnd = html.IndexOf(">", start);


                    // get underlying verse number from href attribute
                    var p1 = html.IndexOf('[', start);
                    // If either bracket is missing, verseNumber keeps the last value found, which
                    // is "1" before the first match.
                    var p2 = html.IndexOf(']', start);
                    if (p1 >= 0 && p2 >= 0)
                    {
                        verseNumber = html.Substring(p1 + 1, p2 - (p1 + 1));
                    }

                    sb.Append("<sup class=\"versenum\">").Append(verseNumber).Append("</sup>");

                    // Copying resumes just after the '>' of the opening tag. Only the opening tag
                    // is replaced; the text after it is copied unchanged.
                    lastEnd = tagEnd + 1;
                    start = html.IndexOf(startText, lastEnd);
                }
                sb.Append(html.Substring(lastEnd));
                html = sb.ToString();
                // Plain String.Replace, so unlike ReplaceEx this match is case-sensitive.
                html = html.Replace("<srong>", "<strong>");


                if (debugMode)
                {
                    StreamWriter w = new StreamWriter(methodName + "PreTidyHTML.html");
                    w.Write(html);
                    w.Close();
                }

                var inStream = new MemoryStream();
                var outStream = new MemoryStream();
                var messages = new TidyMessageCollection();

                var data = new Tidy();

                // Tidy is set to emit UTF-8 XHTML as XML with no wrapping, indent spaces or Tidy
                // banner. Ampersands and quotes are escaped, so the result can be loaded by the
                // XmlReader in TransformXMLPage.
                data.Options.DocType = DocType.Loose;
                data.Options.Xhtml = true;
                data.Options.LogicalEmphasis = false;
                data.Options.DropFontTags = true;
                data.Options.QuoteAmpersand = true;
                data.Options.QuoteMarks = true;
                data.Options.TidyMark = false;
                data.Options.MakeClean = true;
                data.Options.IndentContent = true;
                data.Options.SmartIndent = true;
                data.Options.Spaces = 0;
                data.Options.WrapLen = 0;
                data.Options.CharEncoding = CharEncoding.UTF8;
                data.Options.XmlOut = true;
                data.Options.EncloseText = false;

                // Tidy reads from a stream, so the edited HTML is written into a MemoryStream as
                // UTF-8 and rewound to position 0 before Parse.
                byte[] inData = Encoding.UTF8.GetBytes(html);
                inStream.Write(inData, 0, inData.Length);
                inStream.Position = 0;

                data.Parse(inStream, outStream, messages);

                // Tidy's output is read back from the whole output stream as UTF-8. Its messages
                // go into the collection rather than being thrown.
                retPage = Encoding.UTF8.GetString(outStream.ToArray());

                // Non-breaking-space entities are removed, whether bare, escaped as &amp; by
                // QuoteAmpersand, or cut short. The longest forms come first so the shorter
                // patterns do not leave fragments behind.
                retPage = ReplaceEx(retPage, "&nbsp;", "");
                retPage = ReplaceEx(retPage, "&nbsp", "");
                retPage = ReplaceEx(retPage, "&nbs", "");
                retPage = ReplaceEx(retPage, "&amp;nbsp;", "");
                retPage = ReplaceEx(retPage, "&amp;nbsp", "");
                retPage = ReplaceEx(retPage, "&amp;nbs", "");
                // Every en dash gets a space inserted before it.
                retPage = ReplaceEx(retPage, "–", " –");

                // Only entries at Error level are logged. Warnings in the collection are skipped.
                if (enableLogging && messages.Errors > 0)
                {
                    // Send error messages                    
                    TextWriter msgWriter = new StreamWriter(File.Open(Log_File_Name, FileMode.Append));
                    msgWriter.WriteLine("TIDY ERRORS");

                    foreach (TidyMessage msg in messages)
                    {
                        if (msg.Level == MessageLevel.Error)
                        {
                            msgWriter.WriteLine(msg.ToString());
                        }
                    }

                    msgWriter.Close();

                }

                // This dump holds Tidy's error lines instead of the page whenever Tidy reported
                // any error.
                if (debugMode)
                {
                    // Save transformed html file
                    TextWriter innerWriter = new StreamWriter(methodName + "PreXMLTransform.xml");
                    if (messages.Errors > 0)
                    {
                        foreach (TidyMessage msg in messages)
                        {
                            if (msg.Level == MessageLevel.Error)
                            {
                                innerWriter.WriteLine(msg.ToString());
                            }
                        }
                    }
                    else
                    {
                        innerWriter.Write(retPage);
                    }
                    innerWriter.Close();
                }

                // The cleaned XHTML, not the transformed XML, goes to the native callback. The
                // callback is only set by the CB V4 methods, for the length of their call.
                if (xmlRetrievedFcnPtr != null) xmlRetrievedFcnPtr(retPage);
                return retPage;
            }
            catch (Exception ex)
            {
                // Any failure in fetching or cleaning ends here and returns "". In that case the
                // callback line above is never reached.
                Console.WriteLine(ex.Message);

                if (enableLogging)
                {
                    StreamWriter s = new StreamWriter(File.Open(Log_File_Name, FileMode.Append));
                    s.WriteLine(ex.Message);
                    s.WriteLine(ex.ToString());
                    s.Close();
                }
                return "";
            }
        }

        /// <summary>
        /// Runs one compiled XSLT over the cleaned XHTML and returns the result text with some
        /// post-edits. An empty or malformed input, such as the "" from a failed fetch, makes the
        /// reader throw. The exception is caught and "" is returned. baseDirectory is accepted but
        /// not read in this body.
        /// </summary>
        private static string TransformXMLPage(String xmlCode, XslCompiledTransform xTransform, string baseDirectory, string methodName)
        {
            MemoryStream stream = null;
            XmlReader reader = null;
            XmlWriter writer = null;
            MemoryStream resultStream = new MemoryStream();

            try
            {
                stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlCode));
                // With XmlResolver set to null, the reader does not fetch external resources such
                // as the DTD named in Tidy's DOCTYPE.
                reader = new XmlTextReader(stream) { XmlResolver = null };

                writer = XmlWriter.Create(resultStream);
                xTransform.Transform(reader, null, writer);

                // The writer has filled resultStream, so the stream is rewound before being read
                // back as text.
                resultStream.Position = 0;

                // Return Final XML of page
                var xml = new StreamReader(resultStream).ReadToEnd();
                // Escaped carriage returns become spaces and escaped line feeds are removed. Then
                // the "#dCRLF" and "#dTab" markers in the transform output are turned into real
                // CRLF and tab characters.
                xml = xml.Replace("&#xD;", " ").Replace("&#xA;", "");
                xml = xml.Replace("#dCRLF", "\r\n");
                xml = xml.Replace("#dTab", "\t");
                if (debugMode)
                {
                    StreamWriter w = new StreamWriter(methodName + "Output.xml");
                    w.Write(xml);
                    w.Close();
                }

                return xml;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                if (enableLogging)
                {
                    StreamWriter w = new StreamWriter(File.Open(Log_File_Name, FileMode.Append));
                    w.WriteLine(ex.Message);
                    w.WriteLine(ex.ToString());
                    w.Close();
                }
                return "";
            }
            finally
            {
                // Releases the input stream, reader, writer and result stream on success and on
                // failure alike. Each one is checked for null because the try block may fail
                // before it is created.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
                if (reader != null)
                {
                    reader.Close();
                }
                if (writer != null)
                {
                    writer.Close();
                }
                if (resultStream != null)
                {
                    resultStream.Close();
                    resultStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the version XSLT source as stored in the resource, not the compiled instance.
        /// </summary>
        [ComVisible(true)]
        public string GetVersionTransformXML()
        {
            return VelbeFen.Properties.Resources.GatewayVersionTransform;
        }


        [ComVisible(true)]
        public string GetChapterTransformXML()
        {
            return VelbeFen.Properties.Resources.GatewayChapterTransform;
        }


        [ComVisible(true)]
        public string GetVerseTransformXML()
        {
            return VelbeFen.Properties.Resources.GatewayVerseTransform;
        }

        /// <summary>
        /// Ignores its arguments and the callback, returning only the bare XML declaration.
        /// </summary>
        [ComVisible(true)]
        public string RetrieveVersionsCB(string baseURL, string infoURL, string appVersion, int callbackPtr)
        {
            return EmptyXMLResponse;
        }

        /// <summary>
        /// Converts callbackPtr to a delegate and stores it in the static slot that GetHTMLPage
        /// reads. It blocks on the download and clears the slot afterwards. The client thus gets
        /// the cleaned XHTML through the callback and the transformed XML as the return value.
        /// </summary>
        [ComVisible(true)]
        public string RetrieveVersionsCBV4(string baseURL, string infoURL, string appVersion, int callbackPtr)
        {
            // The int is widened to an IntPtr, so the pointer passed in must fit in 32 bits.
            xmlRetrievedFcnPtr = (NativeXMLRetrievedCallback)Marshal.GetDelegateForFunctionPointer(new IntPtr(callbackPtr), typeof(NativeXMLRetrievedCallback));

            if (enableLogging)
            {
                StreamWriter w = new StreamWriter(File.Open(Log_File_Name, FileMode.Append));
                w.WriteLine("RetrieveVersionsCB");
                w.WriteLine(baseURL + infoURL);
                w.Close();
            }

            var html = GetHTMLPage(baseURL + infoURL, "RetrieveVersionsCB").GetAwaiter().GetResult();
            // The slot is cleared before the transform, so later non-callback calls don't invoke
            // this client's function. If the wait throws, this line is skipped.
            xmlRetrievedFcnPtr = null;

            return TransformXMLPage(html, VersionTransform, "", "RetrieveVersionsCB");
        }


        /// <summary>
        /// Stub returning only the XML declaration; the fetching form is RetrieveVersionsV4.
        /// </summary>
        [ComVisible(true)]
        public string RetrieveVersions(string baseURL, string infoURL, string appVersion)
        {
            return EmptyXMLResponse;
        }

        /// <summary>
        /// Fetches baseURL + infoURL without a callback and returns the version XML, or "" if any
        /// step fails.
        /// </summary>
        [ComVisible(true)]
        public string RetrieveVersionsV4(string baseURL, string infoURL, string appVersion)
        {
            if (enableLogging)
            {
                StreamWriter w = new StreamWriter(File.Open(Log_File_Name, FileMode.Append));
                w.WriteLine("RetrieveVersions");
                w.WriteLine(baseURL + infoURL);
                w.Close();
            }

            var html = GetHTMLPage(baseURL + infoURL, "RetrieveVersions").GetAwaiter().GetResult();
            // This path is passed to TransformXMLPage as baseDirectory, which its body does not
            // use. The stylesheet alone decides what is extracted.
            var baseDirectory = "/ns0:html/ns0:body/ns0:div[6]/ns0:table[1]/ns0:tr";

            return TransformXMLPage(html, VersionTransform, baseDirectory, "RetrieveVersions");

        }


        [ComVisible(true)]
        public string RetrieveBookChapterListCB(string baseURL, string versionURL, string appVersion, int callbackPtr)
        {
            return EmptyXMLResponse;
        }

        /// <summary>
        /// Same sequence as RetrieveVersionsCBV4, using the chapter stylesheet and without the
        /// logging step.
        /// </summary>
        [ComVisible(true)]
        public string RetrieveBookChapterListCBV4(string baseURL, string versionURL, string appVersion, int callbackPtr)
        {
            xmlRetrievedFcnPtr = (NativeXMLRetrievedCallback)Marshal.GetDelegateForFunctionPointer(new IntPtr(callbackPtr), typeof(NativeXMLRetrievedCallback));

            var html = GetHTMLPage(baseURL + versionURL, "RetrieveBookChapterListCB").GetAwaiter().GetResult();
            xmlRetrievedFcnPtr = null;

            return TransformXMLPage(html, BookChapterTransform, "", "RetrieveBookChapterListCB");

        }


        [ComVisible(true)]
        public string RetrieveBookChapterList(string baseURL, string versionURL, string appVersion)
        {
            return EmptyXMLResponse;
        }

        /// <summary>
        /// Fetches baseURL + versionURL and returns book and chapter XML, or "" on failure.
        /// </summary>
        [ComVisible(true)]
        public string RetrieveBookChapterListV4(string baseURL, string versionURL, string appVersion)
        {
            var html = GetHTMLPage(baseURL + versionURL, "RetrieveBookChapterList").GetAwaiter().GetResult();
            var baseDirectory = "/ns0:html/ns0:body/ns0:div[6]/ns0:div[1]/ns0:div[3]/ns0:div[2]";

            return TransformXMLPage(html, BookChapterTransform, baseDirectory, "RetrieveBookChapterList");

        }


        [ComVisible(true)]
        public string RetrieveVersesCB(string baseURL, string chapterURL, string appVersion, int callbackPtr)
        {
            return EmptyXMLResponse;
        }


        /// <summary>
        /// Same callback sequence as the other CB V4 methods, using the verse stylesheet.
        /// </summary>
        [ComVisible(true)]
        public string RetrieveVersesCBV4(string baseURL, string chapterURL, string appVersion, int callbackPtr)
        {
            xmlRetrievedFcnPtr = (NativeXMLRetrievedCallback)Marshal.GetDelegateForFunctionPointer(new IntPtr(callbackPtr), typeof(NativeXMLRetrievedCallback));

            var html = GetHTMLPage(baseURL + chapterURL, "RetrieveVersesCB").GetAwaiter().GetResult();
            xmlRetrievedFcnPtr = null;

            return TransformXMLPage(html, VerseTransform, "", "RetrieveVersesCB");
        }

        [ComVisible(true)]
        public string RetrieveVerses(string baseURL, string chapterURL, string appVersion)
        {
            return EmptyXMLResponse;
        }


        [ComVisible(true)]
        public string RetrieveVersesV4(string baseURL, string chapterURL, string appVersion)
        {
            var html = GetHTMLPage(baseURL + chapterURL, "RetrieveVerses").GetAwaiter().GetResult();
            var baseDirectory = "/ns0:html/ns0:body[1]/ns0:div[6]/ns0:div[1]/ns0:div[1]/ns0:div[1]/ns0:div[1]/ns0:div[1]/ns0:div[4]/ns0:table[1]/ns0:tr[1]/ns0:td[1]/ns0:div[2]/ns0:div[1]";

            // The method name names the debug dump files, as it does for GetHTMLPage above.
            return TransformXMLPage(html, VerseTransform, baseDirectory, "RetrieveVerses");
        }

        /// <summary>
        /// Sets the process-wide debug flag. The flag stays in effect for every later call on any
        /// instance until Initialise is called again.
        /// </summary>
        [ComVisible(true)]
        public void Initialise(Boolean _debug)
        {
            debugMode = _debug;

            if (enableLogging)
            {
                StreamWriter w = new StreamWriter(File.Open(Log_File_Name, FileMode.Append));
                w.WriteLine("Initialise BibleGatewayAccess: Debug? " + debugMode.ToString());
                w.Close();
            }
        }

        /// <summary>
        /// Certificate check hooked in by GetHTMLPage. A certificate with no policy errors is
        /// accepted. Any other is rejected after a description is built, which is written to the
        /// log only when logging is on.
        /// </summary>
        private static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true; // no problem with certificate

            X509Certificate2 cert = (X509Certificate2)certificate;

            var sb = new StringBuilder();
            sb.AppendFormat("SSL Policy Error(s): {0} - Cert Issuer: {1} - SubjectName: {2}", sslPolicyErrors.ToString(), cert.Issuer, cert.SubjectName.Name);
            // Chain details are added only when chain errors are the single error reported. This
            // is an equality test, so combined flags skip this block.
            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (X509ChainStatus x509Status in chain.ChainStatus)
                    {
                        sb.AppendFormat("|Chain Status: {0} - {1}", x509Status.Status.ToString(), x509Status.StatusInformation.Trim());
                    }
                }
            }

            if (enableLogging)
            {
                StreamWriter w = new StreamWriter(File.Open(Log_File_Name, FileMode.Append));
                w.WriteLine(sb.ToString().Trim());
                w.Close();
            }

            // Every policy error, including a name mismatch or a missing certificate, leads to
            // rejection, and the request fails inside GetHTMLPage's try.
            return false;
        }
    }

    /// <summary>
    /// Has the same signature as NativeXMLRetrievedCallback. The class stores one in
    /// statusCallbackFcnPtr, which nothing shown assigns.
    /// </summary>
    public delegate void NativeStatusCallback([MarshalAs(UnmanagedType.LPWStr)] string strParam);
}

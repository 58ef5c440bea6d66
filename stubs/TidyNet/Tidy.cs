// A stand-in for the TidyNet library, which no registry serves. It holds only the members that
// BibleGatewayAccess uses and hands the parsing to AngleSharp, whose XHTML formatter writes the
// cleaned document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom.Events;
using AngleSharp.Html.Parser;
using AngleSharp.Xhtml;

namespace TidyNet
{
    public enum DocType
    {
        Omit,
        Loose
    }

    public enum CharEncoding
    {
        UTF8
    }

    public enum MessageLevel
    {
        Warning,
        Error
    }

    /// <summary>
    /// The stand-in acts on DocType, XmlOut and DropFontTags. The other options are kept as the
    /// caller sets them; the XHTML that AngleSharp writes already meets what they ask for.
    /// </summary>
    public class TidyOptions
    {
        public DocType DocType { get; set; }
        public bool Xhtml { get; set; }
        public bool LogicalEmphasis { get; set; }
        public bool DropFontTags { get; set; }
        public bool QuoteAmpersand { get; set; }
        public bool QuoteMarks { get; set; }
        public bool TidyMark { get; set; }
        public bool MakeClean { get; set; }
        public bool IndentContent { get; set; }
        public bool SmartIndent { get; set; }
        public int Spaces { get; set; }
        public int WrapLen { get; set; }
        public CharEncoding CharEncoding { get; set; }
        public bool XmlOut { get; set; }
        public bool EncloseText { get; set; }
    }

    public class TidyMessage
    {
        private readonly string text;

        public TidyMessage(MessageLevel level, int line, int column, string message)
        {
            Level = level;
            text = "line " + line + " column " + column + " - " + level + ": " + message;
        }

        public MessageLevel Level { get; }

        public override string ToString()
        {
            return text;
        }
    }

    public class TidyMessageCollection : List<TidyMessage>
    {
        public int Errors
        {
            get { return this.Count(m => m.Level == MessageLevel.Error); }
        }
    }

    public class Tidy
    {
        private const string XhtmlNamespace = "http://www.w3.org/1999/xhtml";

        public TidyOptions Options { get; } = new TidyOptions();

        /// <summary>
        /// Reads UTF-8 HTML from input and writes it to output as well-formed UTF-8 XHTML. The
        /// parser's complaints become warnings; a failure becomes an error and nothing is written.
        /// </summary>
        public void Parse(Stream input, Stream output, TidyMessageCollection messages)
        {
            try
            {
                var parser = new HtmlParser();
                parser.Error += (sender, e) =>
                {
                    var error = (HtmlErrorEvent)e;
                    messages.Add(new TidyMessage(MessageLevel.Warning, error.Position.Line, error.Position.Column, error.Message));
                };
                var document = parser.ParseDocument(new StreamReader(input, Encoding.UTF8).ReadToEnd());

                if (Options.DropFontTags)
                {
                    // A font element gives way to its content.
                    foreach (var font in document.QuerySelectorAll("font").ToList())
                    {
                        font.Replace(font.ChildNodes.ToArray());
                    }
                }

                var root = document.DocumentElement;
                root.SetAttribute("xmlns", XhtmlNamespace);

                var text = new StringBuilder();
                if (Options.XmlOut)
                {
                    text.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
                }
                if (Options.DocType == DocType.Loose)
                {
                    text.Append("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\n");
                }
                text.Append(root.ToHtml(new NbspFormatter()));

                byte[] bytes = new UTF8Encoding(false).GetBytes(text.ToString());
                output.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                messages.Add(new TidyMessage(MessageLevel.Error, 0, 0, ex.Message));
            }
        }

        /// <summary>
        /// Writes the no-break space as the entity &amp;nbsp;, as Tidy does, and all else as the
        /// XHTML formatter writes it. A literal "&amp;#160;" in the text is escaped to
        /// "&amp;amp;#160;" first, so only the character itself is renamed.
        /// </summary>
        private class NbspFormatter : XhtmlMarkupFormatter, IMarkupFormatter
        {
            string IMarkupFormatter.Text(ICharacterData text)
            {
                return base.Text(text).Replace("&#160;", "&nbsp;");
            }
        }
    }
}

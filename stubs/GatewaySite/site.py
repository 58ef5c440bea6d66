#!/usr/bin/env python3
"""A stand-in for the Bible Gateway web site, which these machines cannot reach.

Started as `python3 stubs/GatewaySite/site.py PORT`, it listens on 127.0.0.1:PORT and renders its
pages from the small data table below, laid out as the real site lays them out: a head with
scripts, a header and nav, svg icons and a footer around the page's own content.
"""
import html
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote

# The books each language's versions hold: testament, name and number of chapters.
ENGLISH_BOOKS = [("ot", "Genesis", 50), ("ot", "Psalms", 150), ("nt", "John", 21)]
SPANISH_BOOKS = [("ot", "Génesis", 50), ("ot", "Salmos", 150), ("nt", "Juan", 21)]

# The versions the site holds: language, name, abbreviation, the slug of the version's page and
# its books.
VERSIONS = [
    ("English (EN)", "King James Version", "KJV", "King-James-Version-KJV-Bible", ENGLISH_BOOKS),
    ("English (EN)", "World English Bible", "WEB", "World-English-Bible-WEB", ENGLISH_BOOKS),
    ("Español (ES)", "Reina-Valera 1909", "RVR1909", "Reina-Valera-1909-RVR1909-Biblia", SPANISH_BOOKS),
]

# The code that each book's verses carry in their class, as in "text Gen-1-2".
BOOK_CODES = {"Genesis": "Gen", "Génesis": "Gen", "Psalms": "Ps", "Salmos": "Ps", "John": "John", "Juan": "John"}

# The chapters the site holds, by version and passage: a heading, whether the chapter is poetry,
# and its verses from the first. A poetry verse's lines are parted by " / ", and an indented line
# starts with ">". "{f:text}" stands for a footnote and "{x:passage}" for a cross-reference.
PASSAGES = {
    ("KJV", "Genesis 1"): ("The Creation", False, [
        "In the beginning God created the heaven and the earth.",
        "And the earth was without form, and void; and darkness was upon the face of the deep. "
        "And the Spirit{f:Or, wind} of God moved upon the face of the waters.",
        "And God said, Let there be light:{x:2 Corinthians 4:6} and there was light.",
        "And God saw the light, that it was good: and God divided the light from the darkness.",
        "And God called the light Day, and the darkness he called Night. And the evening and the morning were the first day.",
    ]),
    ("KJV", "Psalms 23"): ("The Lord Is My Shepherd", True, [
        "The LORD is my shepherd;{x:John 10:11} / >I shall not want.",
        "He maketh me to lie down in green pastures:{f:Hebrew: pastures of tender grass} / >he leadeth me beside the still waters.",
        "He restoreth my soul: / >he leadeth me in the paths of righteousness for his name's sake.",
        "Yea, though I walk through the valley of the shadow of death, I will fear no evil: / "
        ">for thou art with me; thy rod and thy staff they comfort me.",
        "Thou preparest a table before me in the presence of mine enemies: / >thou anointest my head with oil; my cup runneth over.",
        "Surely goodness and mercy shall follow me all the days of my life: / >and I will dwell in the house of the LORD for ever.",
    ]),
    ("WEB", "Genesis 1"): ("Creation", False, [
        "In the beginning, God created the heavens and the earth.",
        "The earth was formless and empty. Darkness was on the surface of the deep and God’s Spirit was hovering over the surface of the waters.",
        "God said, “Let there be light,” and there was light.",
    ]),
    ("WEB", "Psalms 23"): ("A Psalm by David.", True, [
        "Yahweh is my shepherd; / >I shall lack nothing.",
        "He makes me lie down in green pastures. / >He leads me beside still waters.",
        "He restores my soul. / He guides me in the paths of righteousness for his name’s sake.",
    ]),
    ("RVR1909", "Génesis 1"): ("La creación", False, [
        "EN el principio crió Dios los cielos y la tierra.",
        "Y la tierra estaba desordenada y vacía, y las tinieblas estaban sobre la haz del abismo, "
        "y el Espíritu de Dios se movía sobre la haz de las aguas.",
        "Y dijo Dios: Sea la luz: y fué la luz.",
    ]),
    ("RVR1909", "Salmos 23"): ("Salmo de David.", True, [
        "JEHOVA es mi pastor; / >nada me faltará.",
        "En lugares de delicados pastos me hará yacer: / >Junto á aguas de reposo me pastoreará.",
        "Confortará mi alma; / >Guiaráme por sendas de justicia por amor de su nombre.",
    ]),
}

ICON = ('<svg class="icon" aria-hidden="true" viewBox="0 0 24 24">'
        '<use xlink:href="#icon-{0}"></use></svg>')


def page(title, content):
    """Wraps a page's own content in the site's head, header, nav and footer."""
    return f"""<!DOCTYPE html>
<html lang="en"><head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>{html.escape(title)} - Bible Gateway</title>
<link rel="stylesheet" href="/static/css/site.css">
<script>
  window.dataLayer = window.dataLayer || [];
  function track(event) {{ window.dataLayer.push({{ "event": event }}); }}
</script>
<script async src="/static/js/site.js"></script>
</head>
<body class="site">
<svg xmlns="http://www.w3.org/2000/svg" style="display: none">
  <symbol id="icon-search" viewBox="0 0 24 24"><path d="M10 2a8 8 0 1 0 5 14l5 5 1-1-5-5A8 8 0 0 0 10 2z"/></symbol>
  <symbol id="icon-audio" viewBox="0 0 24 24"><path d="M3 9v6h4l5 5V4L7 9H3z"/></symbol>
  <symbol id="icon-chevron" viewBox="0 0 24 24"><path d="M8 5l7 7-7 7"/></symbol>
</svg>
<header class="site-header">
  <div class="logo"><a href="/">Bible Gateway</a></div>
  <nav class="main-nav">
    <ul>
      <li><a href="/">Read the Bible</a></li>
      <li><a href="/versions/">Bible Versions</a></li>
    </ul>
  </nav>
  <form class="quick-search" action="/passage/" method="get">
    <input type="text" name="search" placeholder="Enter passage">
    <button type="submit" title="Search">{ICON.format("search")}</button>
  </form>
</header>
<section class="content">
{content}
</section>
<footer class="footer">
  <nav class="footer-nav"><a href="/about/">About</a> | <a href="/privacy/">Privacy</a></nav>
  <p>Copyright &copy; <script>document.write(new Date().getFullYear());</script> Bible Gateway. All rights reserved.</p>
</footer>
<script>
  track("page-view");
</script>
</body>
</html>
"""


def versions_page():
    rows, language = [], None
    for lang, name, abbreviation, slug, books in VERSIONS:
        if lang != language:
            language = lang
            rows.append(f'<tr class="language-row"><td colspan="2"><h4 class="lang">&#8212;{html.escape(lang)}&#8212;</h4></td></tr>')
        rows.append(f"""<tr data-language="{html.escape(lang)}">
  <td class="translation-name"><a href="/versions/{slug}/">{html.escape(name)} ({abbreviation})</a></td>
  <td class="version-icons"><a href="/audio/{abbreviation}/" title="audio">{ICON.format("audio")}</a></td>
</tr>""")
    body = "\n".join(rows)
    return page("Bible Versions", f"""<h1 class="page-title">Available versions of the Bible</h1><script>track("versions");</script>
<table class="info-table">
{body}
</table>""")


def books_page(name, abbreviation, books):
    rows = []
    for testament, book, chapters in books:
        links = "".join(f'<a href="/passage/?search={quote(f"{book} {n}")}&amp;version={abbreviation}" title="{book} {n}">{n}</a>'
                        for n in range(1, chapters + 1))
        rows.append(f"""<tr class="{testament}-book">
  <td class="toggle-collapse2 book-name">{ICON.format("chevron")}{html.escape(book)}<span class="num-chapters">{chapters}</span></td>
  <td class="chapters collapse2">{links}</td>
</tr>""")
    body = "\n".join(rows)
    return page(f"{name} ({abbreviation})", f"""<h1 class="version-title">{html.escape(name)} ({abbreviation})</h1>
<p class="version-info"><a href="/versions/">All versions</a></p>
<table class="chapterlinks">
{body}
</table>""")


def passage_page(version, search):
    name, abbreviation = version[1], version[2]
    passage = PASSAGES.get((abbreviation, search))
    if passage is None:
        return page(f"{search} ({abbreviation})", f"""<div class="search-results">
<h3>No results found for &ldquo;{html.escape(search)}&rdquo; in the {html.escape(name)}.</h3>
</div>""")
    heading, poetry, verses = passage
    book, chapter = search.rsplit(" ", 1)
    footnotes, crossrefs, lines = [], [], []
    for number, verse in enumerate(verses, 1):
        verse_class = f"text {BOOK_CODES[book]}-{chapter}-{number}"
        reference = f"{book} {chapter}:{number}"

        def note(match):
            if match.group(1) == "f":
                mark = f"fen-{abbreviation}-{number}{chr(97 + len(footnotes))}"
                footnotes.append(f'<li id="{mark}"><a href="#en-{abbreviation}-{number}" title="Go to {reference}">{reference}</a> '
                                 f'<span class="footnote-text">{html.escape(match.group(2))}</span></li>')
                return f'<sup data-fn="#{mark}" class="footnote">[<a href="#{mark}" title="See footnote {mark[-1]}">{mark[-1]}</a>]</sup>'
            mark = f"cen-{abbreviation}-{number}{chr(65 + len(crossrefs))}"
            crossrefs.append(f'<li id="{mark}"><a href="#en-{abbreviation}-{number}" title="Go to {reference}">{reference}</a> : '
                             f'<a href="/passage/?search={quote(match.group(2))}&amp;version={abbreviation}">{html.escape(match.group(2))}</a></li>')
            return f'<sup data-cr="#{mark}" class="crossreference">(<a href="#{mark}" title="See cross-reference {mark[-1]}">{mark[-1]}</a>)</sup>'

        spans = []
        for index, line in enumerate(verse.split(" / ")):
            text = html.escape(line.lstrip(">"), quote=False).replace(
                "LORD", '<span style="font-variant: small-caps" class="small-caps">Lord</span>')
            text = re.sub(r"\{([fx]):([^}]*)\}", note, text)
            if index == 0:
                text = (f'<span class="chapternum">{chapter}&nbsp;</span>' if number == 1
                        else f'<sup class="versenum">{number}&nbsp;</sup>') + text
            span = f'<span id="en-{abbreviation}-{number}" class="{verse_class}">{text}</span>'
            if line.startswith(">"):
                span = f'<span class="indent-1"><span class="indent-1-breaks">&nbsp;&nbsp;&nbsp;&nbsp;</span>{span}</span>'
            spans.append(span)
        lines.append("<br />".join(spans) if poetry else spans[0])
    if poetry:
        text = f'<div class="poetry"><p class="line">{"<br />".join(lines)}</p></div>'
    else:
        text = f'<p class="chapter-{chapter}">{" ".join(lines)}</p>'
    notes = ""
    if footnotes:
        notes += f'<div class="footnotes">\n<h4>Footnotes</h4>\n<ol>{"".join(footnotes)}</ol>\n</div>\n'
    if crossrefs:
        notes += f'<div class="crossrefs hidden">\n<h4>Cross references</h4>\n<ol>{"".join(crossrefs)}</ol>\n</div>\n'
    return page(f"{search} ({abbreviation})", f"""<div class="passage-table">
<div class="passage-col version-{abbreviation}">
<div class="passage-display"><h1 class="passage-display-bcv">{html.escape(search)}</h1>
<span class="passage-display-version">{html.escape(name)} ({abbreviation})</span></div>
<div class="passage-text">
<div class="passage-content passage-class-0">
<div class="version-{abbreviation} result-text-style-normal text-html">
<h3><span id="en-{abbreviation}-1" class="text {BOOK_CODES[book]}-{chapter}-1">{html.escape(heading)}</span></h3>
{text}
{notes}</div>
</div>
</div>
<div class="passage-other-trans"><a href="/versions/{version[3]}/">{ICON.format("chevron")} Other chapters</a></div>
</div>
</div>""")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path, _, query = self.path.partition("?")
        if path == "/passage/":
            parameters = parse_qs(query)
            for version in VERSIONS:
                if parameters.get("version") == [version[2]] and "search" in parameters:
                    self.answer(200, passage_page(version, parameters["search"][0]))
                    return
        if path == "/versions/":
            self.answer(200, versions_page())
            return
        for lang, name, abbreviation, slug, books in VERSIONS:
            if path == f"/versions/{slug}/":
                self.answer(200, books_page(name, abbreviation, books))
                return
        self.answer(404, page("Page not found", "<h1>Page not found</h1>"))

    def answer(self, status, text):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

#!/usr/bin/env python3
"""A stand-in for the Bible Gateway web site, which these machines cannot reach.

Started as `python3 stubs/GatewaySite/site.py PORT`, it listens on 127.0.0.1:PORT and renders its
pages from the small data table below, laid out as the real site lays them out: a head with
scripts, a header and nav, svg icons and a footer around the page's own content.
"""
import html
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote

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

ICON = ('<svg class="icon" aria-hidden="true" viewBox="0 0 24 24">'
        '<use xlink:href="#icon-{0}"></use></svg>')


def page(title, content):
    """Wraps a page's own content in the site's head, header, nav and footer."""
    return f"""<!DOCTYPE html>
<html lang="en">
<head>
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
    return page("Bible Versions", f"""<h1 class="page-title">Available versions of the Bible</h1>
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


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?", 1)[0]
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

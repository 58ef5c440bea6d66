<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the cleaned passage page into one verse element per verse, in page order. A verse's text
     may stand in several spans, whose class names book, chapter and verse ("text Gen-1-2"). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:h="http://www.w3.org/1999/xhtml" exclude-result-prefixes="h">
    <xsl:output method="xml" encoding="utf-8"/>

    <!-- The spans of each verse, found by their class. A heading's span is not verse text. -->
    <xsl:key name="verse" match="h:span[starts-with(@class, 'text ')][not(ancestor::h:h3)]" use="@class"/>

    <!-- A line break between spans, found by the verse span that stands last before it. -->
    <xsl:key name="break-after" match="h:br[not(ancestor::h:span[starts-with(@class, 'text ')])]" use="generate-id(preceding::h:span[starts-with(@class, 'text ')][1])"/>

    <xsl:template match="/">
        <verses>
            <xsl:for-each select="//h:div[contains(concat(' ', @class, ' '), ' passage-text ')]//h:span[generate-id() = generate-id(key('verse', @class)[1])]">
                <verse number="{substring-after(substring-after(@class, '-'), '-')}">
                    <!-- The spans are joined by a space, or by #dCRLF where a line break parts
                         them, and an indented line starts with #dTab. -->
                    <xsl:for-each select="key('verse', @class)">
                        <xsl:if test="position() > 1">
                            <xsl:choose>
                                <xsl:when test="key('break-after', generate-id(preceding::h:span[starts-with(@class, 'text ')][1]))">#dCRLF</xsl:when>
                                <xsl:otherwise>
                                    <xsl:text> </xsl:text>
                                </xsl:otherwise>
                            </xsl:choose>
                        </xsl:if>
                        <xsl:if test="ancestor::h:span[starts-with(@class, 'indent-')]">#dTab</xsl:if>
                        <xsl:variable name="text">
                            <xsl:apply-templates mode="text"/>
                        </xsl:variable>
                        <xsl:value-of select="normalize-space($text)"/>
                    </xsl:for-each>
                </verse>
            </xsl:for-each>
        </verses>
    </xsl:template>

    <!-- Chapter and verse numbers, footnote and cross-reference markers are left out of the text,
         and a line break inside a span becomes #dCRLF. -->
    <xsl:template mode="text" match="h:span[contains(concat(' ', @class, ' '), ' chapternum ')] | h:sup[contains(concat(' ', @class, ' '), ' versenum ') or contains(concat(' ', @class, ' '), ' footnote ') or contains(concat(' ', @class, ' '), ' crossreference ')]"/>

    <xsl:template mode="text" match="h:br">#dCRLF</xsl:template>
</xsl:stylesheet>

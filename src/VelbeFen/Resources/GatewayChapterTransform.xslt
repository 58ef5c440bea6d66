<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the cleaned page of one version into one book element per book row of the chapter links
     table, each holding one chapter element per chapter link. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:h="http://www.w3.org/1999/xhtml" exclude-result-prefixes="h">
    <xsl:output method="xml" encoding="utf-8"/>

    <xsl:template match="/">
        <books>
            <xsl:apply-templates select="//h:table[contains(concat(' ', @class, ' '), ' chapterlinks ')]//h:tr[h:td[contains(concat(' ', @class, ' '), ' book-name ')]]"/>
        </books>
    </xsl:template>

    <!-- The book's name is the text that stands directly in its cell, beside the span that counts
         its chapters. -->
    <xsl:template match="h:tr">
        <xsl:variable name="cell" select="h:td[contains(concat(' ', @class, ' '), ' book-name ')]"/>
        <xsl:variable name="name">
            <xsl:for-each select="$cell/text()">
                <xsl:value-of select="."/>
            </xsl:for-each>
        </xsl:variable>
        <book name="{normalize-space($name)}" chapters="{normalize-space($cell//h:span[contains(concat(' ', @class, ' '), ' num-chapters ')])}">
            <xsl:for-each select="h:td[contains(concat(' ', @class, ' '), ' chapters ')]//h:a">
                <chapter number="{normalize-space(.)}" url="{@href}"/>
            </xsl:for-each>
        </book>
    </xsl:template>
</xsl:stylesheet>

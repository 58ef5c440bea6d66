<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the cleaned versions page into one version element per version row of the info table. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:h="http://www.w3.org/1999/xhtml" exclude-result-prefixes="h">
    <xsl:output method="xml" encoding="utf-8"/>

    <xsl:template match="/">
        <versions>
            <xsl:apply-templates select="//h:table[contains(concat(' ', @class, ' '), ' info-table ')]//h:tr[h:td[contains(concat(' ', @class, ' '), ' translation-name ')]]"/>
        </versions>
    </xsl:template>

    <!-- The link reads "Name (ABBREVIATION)", and the language comes from the nearest language
         row above, whose heading is set between em dashes. -->
    <xsl:template match="h:tr">
        <xsl:variable name="link" select="h:td[contains(concat(' ', @class, ' '), ' translation-name ')]//h:a[1]"/>
        <xsl:variable name="text" select="normalize-space($link)"/>
        <xsl:variable name="abbreviation">
            <xsl:call-template name="last-bracket">
                <xsl:with-param name="text" select="$text"/>
            </xsl:call-template>
        </xsl:variable>
        <xsl:variable name="language" select="preceding-sibling::h:tr[contains(concat(' ', @class, ' '), ' language-row ')][1]//h:h4"/>
        <version language="{normalize-space(translate($language, '&#8212;', ''))}"
                 name="{substring($text, 1, string-length($text) - string-length($abbreviation) - 3)}"
                 abbreviation="{$abbreviation}"
                 url="{$link/@href}"/>
    </xsl:template>

    <!-- Gives what stands inside the last pair of brackets, so a name that holds brackets of its
         own keeps them. -->
    <xsl:template name="last-bracket">
        <xsl:param name="text"/>
        <xsl:choose>
            <xsl:when test="contains($text, ' (')">
                <xsl:call-template name="last-bracket">
                    <xsl:with-param name="text" select="substring-after($text, ' (')"/>
                </xsl:call-template>
            </xsl:when>
            <xsl:otherwise>
                <xsl:value-of select="substring-before($text, ')')"/>
            </xsl:otherwise>
        </xsl:choose>
    </xsl:template>
</xsl:stylesheet>

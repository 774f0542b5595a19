/*
 * Tests TypeClassifier: link detection with a host-and-path preview, code detection with a
 * language guess, plain-text previews with length caps, and the content hash used to spot repeated
 * clips.
 */
using GarvaRen.Core.Models;
using GarvaRen.Core.Services;

namespace GarvaRen.Core.Tests;

public class TypeClassifierTests
{
    [Fact]
    public void LinkGetsHostAndPathPreview()
    {
        // Whitespace around the URL is trimmed, and the query and fragment are left out of the
        // preview.
        var result = TypeClassifier.ClassifyText("  https://example.com/docs/page?x=1#top \n");

        Assert.Equal(ClipKind.Link, result.Kind);
        Assert.Equal("example.com/docs/page", result.Preview);
        Assert.Equal(ClipKind.Link, TypeClassifier.ClassifyText("mailto:someone@example.com").Kind);
    }

    [Fact]
    public void LinkPreviewCutsLongPathAndRefusesSpacesAndOtherSchemes()
    {
        string path = "/" + new string('p', 60);
        // The path, including its slash, is cut to 45 characters before the ellipsis. A lone
        // trailing slash gives just the host.
        Assert.Equal("example.com" + path[..45] + "…", TypeClassifier.BuildLinkPreview("https://example.com" + path));
        Assert.Equal("example.com", TypeClassifier.BuildLinkPreview("https://example.com/"));

        // A space inside the URL, or the ftp scheme, means it is not a link.
        Assert.False(TypeClassifier.IsLink("https://example.com/a b"));
        Assert.False(TypeClassifier.IsLink("ftp://example.com/file"));
    }

    /// <summary>
    /// A shebang names the language through its interpreter. Without one, cmdlet-style words give
    /// powershell, even next to console.log. Braces with no language hint are still code, tagged
    /// "text".
    /// </summary>
    [Theory]
    [InlineData("#!/usr/bin/env python3\nprint('hi')\n", "python")]
    [InlineData("#!/usr/bin/env node\nconsole.log(1)\n", "javascript")]
    [InlineData("#!/bin/sh\nls -la\n", "bash")]
    [InlineData("Get-ChildItem C:\\temp\nSet-Location C:\\temp", "powershell")]
    [InlineData("if (x) {\n    Write-Host $x; console.log(y);\n}", "powershell")]
    [InlineData("for (;;) {\n  a[i] = b[i];\n  i++;\n}", "text")]
    public void CodeGetsItsLanguage(string text, string language)
    {
        var result = TypeClassifier.ClassifyText(text);

        Assert.Equal(ClipKind.Code, result.Kind);
        Assert.Equal(language, result.Language);
    }

    [Fact]
    public void ProseWithOneHintIsPlainText()
    {
        var result = TypeClassifier.ClassifyText("Let me know when you are free.");

        Assert.Equal(ClipKind.Text, result.Kind);
        Assert.Null(result.Language);
        Assert.Equal("Let me know when you are free.", result.Preview);
    }

    [Fact]
    public void BlankTextIsTextWithEmptyPreview()
    {
        var result = TypeClassifier.ClassifyText(" \r\n\t ");

        Assert.Equal(ClipKind.Text, result.Kind);
        Assert.Equal(string.Empty, result.Preview);
    }

    [Fact]
    public void LongPreviewIsCutAfterLineEndingsAreNormalized()
    {
        // The default cap is 180 characters plus an ellipsis. "ab   cd" cut at 5 becomes "ab   ",
        // whose trailing spaces are dropped before the ellipsis. CRLF becomes LF first, so
        // "a\r\nb" is 3 characters and fits.
        Assert.Equal(new string('a', 180) + "…", TypeClassifier.BuildTextPreview(new string('a', 200)));
        Assert.Equal("ab…", TypeClassifier.BuildTextPreview("ab   cd", 5));
        Assert.Equal("a\nb", TypeClassifier.BuildTextPreview("a\r\nb", 3));
    }

    [Fact]
    public void HashIsUpperHexSha256OfUtf8()
    {
        // Expected digest of "abc". The string and byte overloads must agree, and an accented
        // letter changes the hash.
        const string abc = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";

        Assert.Equal(abc, TypeClassifier.ComputeHash("abc"));
        Assert.Equal(abc, TypeClassifier.ComputeHash("abc"u8.ToArray()));
        Assert.NotEqual(TypeClassifier.ComputeHash("é"), TypeClassifier.ComputeHash("e"));
    }
}

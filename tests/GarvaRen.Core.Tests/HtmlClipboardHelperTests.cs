/*
 * Checks the CF_HTML clipboard format. ToCfHtml wraps a fragment in a header whose offsets must be
 * UTF-8 byte positions, ExtractFragment undoes the wrapping with fallbacks for partial input, and
 * ToPlainPreview turns HTML into a single line of text.
 */
using System.Text;
using System.Text.RegularExpressions;
using GarvaRen.Core.Services;

namespace GarvaRen.Core.Tests;

public class HtmlClipboardHelperTests
{
    /// <summary>
    /// Each header value is a ten-digit number followed by CRLF.
    /// </summary>
    private static int Offset(string cfHtml, string name)
        => int.Parse(Regex.Match(cfHtml, name + @":(\d{10})\r\n").Groups[1].Value);

    [Fact]
    public void CfHtmlOffsetsPointAtUtf8BytesWithNonAsciiText()
    {
        const string fragment = "<b>Olá – ünïcødé 🙂</b>";

        // The surrounding spaces and newline are trimmed away. The accented letters, dash and
        // emoji take several UTF-8 bytes each, so character indexes would point to the wrong
        // place.
        string cfHtml = HtmlClipboardHelper.ToCfHtml("  " + fragment + "\n");
        byte[] bytes = Encoding.UTF8.GetBytes(cfHtml);

        string Slice(string from, string to)
            => Encoding.UTF8.GetString(bytes[Offset(cfHtml, from)..Offset(cfHtml, to)]);

        Assert.StartsWith("Version:0.9\r\n", cfHtml);
        Assert.Equal(fragment, Slice("StartFragment", "EndFragment"));
        Assert.StartsWith("<html><body><!--StartFragment-->", Slice("StartHTML", "EndHTML"));
        // EndHTML equals the byte length of the whole string.
        Assert.Equal(bytes.Length, Offset(cfHtml, "EndHTML"));
    }

    [Fact]
    public void CfHtmlMarksBodyOfWholeDocument()
    {
        string cfHtml = HtmlClipboardHelper.ToCfHtml("<html><body><p>hi</p></body></html>");
        byte[] bytes = Encoding.UTF8.GetBytes(cfHtml);

        Assert.Equal("<p>hi</p>", Encoding.UTF8.GetString(bytes[Offset(cfHtml, "StartFragment")..Offset(cfHtml, "EndFragment")]));
        Assert.Equal("<p>hi</p>", HtmlClipboardHelper.ExtractFragment(cfHtml));
    }

    /// <summary>
    /// Markers are used when present. Otherwise header lines are dropped; otherwise the input is
    /// only trimmed. Whitespace alone gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("Version:0.9\r\n<html><body><!--StartFragment--> <i>x</i> <!--EndFragment--></body></html>", "<i>x</i>")]
    [InlineData("Version:0.9\r\nStartHTML:1\r\n<html><body>y</body></html> ", "<html><body>y</body></html>")]
    [InlineData("  plain  ", "plain")]
    [InlineData(" \r\n", "")]
    public void ExtractFragmentFallsBackStepByStep(string input, string expected)
        => Assert.Equal(expected, HtmlClipboardHelper.ExtractFragment(input));

    [Fact]
    public void PlainPreviewStripsTagsThenDecodesEntities()
    {
        // Entities are decoded after tags are stripped, so "&lt;b&gt;" survives as the text "<b>".
        // The newline and &nbsp; each become a single space.
        string html = "<!--StartFragment--><p>Fish &amp; chips</p>\n<p>&lt;b&gt;&nbsp;ok</p><!--EndFragment-->";

        Assert.Equal("Fish & chips <b> ok", HtmlClipboardHelper.ToPlainPreview(html));
        // A limit of 5 cuts the text to "Fish ", drops the trailing space and adds an ellipsis.
        Assert.Equal("Fish…", HtmlClipboardHelper.ToPlainPreview(html, 5));
    }
}

/*
 * Converts between HTML fragments and the Windows CF_HTML clipboard format, whose ASCII header
 * gives UTF-8 byte offsets into the payload that follows it. ToCfHtml builds that header around a
 * marked fragment. ExtractFragment reverses it by finding the fragment markers in the string.
 * ToPlainPreview and WrapForBrowser both start from ExtractFragment, to produce a tag-free preview
 * or a standalone styled page.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GarvaRen.Core.Services;

/// <summary>
/// GarvaRen HTML clipboard encoding helpers.
/// </summary>
public static partial class HtmlClipboardHelper
{
    public static string ToCfHtml(string htmlFragment)
    {
        string html = htmlFragment.Trim();
        // Input with no <html tag is wrapped in a minimal document that carries both fragment
        // markers.
        if (!html.Contains("<html", StringComparison.OrdinalIgnoreCase))
        {
            html = "<html><body><!--StartFragment-->" + html + "<!--EndFragment--></body></html>";
        }
        else if (!html.Contains("<!--StartFragment-->", StringComparison.Ordinal))
        {
            // Only an exact <body> tag matches, case-insensitively. With a body tag that has
            // attributes, only the end marker is inserted, and StartFragment falls back to the
            // start of the HTML.
            html = html.Replace("<body>", "<body><!--StartFragment-->", StringComparison.OrdinalIgnoreCase)
                .Replace("</body>", "<!--EndFragment--></body>", StringComparison.OrdinalIgnoreCase);
        }

        string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // The header is first formatted with zeros: D10 pads every offset to ten digits, so this
        // header's byte length equals the final one's, and that length is where the HTML starts.
        string template = string.Format(header, 0, 0, 0, 0);
        Encoding utf8 = Encoding.UTF8;
        int headerByteCount = utf8.GetByteCount(template);
        // Offsets are taken from the UTF-8 bytes rather than string indexes, because CF_HTML
        // counts bytes and a non-ASCII character before a marker would shift a char index.
        byte[] bodyBytes = utf8.GetBytes(html);
        int start = headerByteCount;
        int end = headerByteCount + bodyBytes.Length;
        byte[] startMarker = utf8.GetBytes("<!--StartFragment-->");
        byte[] endMarker = utf8.GetBytes("<!--EndFragment-->");
        int fragStart = IndexOf(bodyBytes, startMarker);
        int fragEnd = IndexOf(bodyBytes, endMarker);
        // Example: the header is 105 bytes and the wrapped body starts with "<html><body>" (12
        // bytes), so StartFragment = 105 + 12 + 20 = 137, the first byte after the marker.
        // EndFragment points at the first byte of the end marker. A missing marker makes the range
        // reach the start or end of the HTML.
        int startFragment = fragStart >= 0 ? start + fragStart + startMarker.Length : start;
        int endFragment = fragEnd >= 0 ? start + fragEnd : end;
        return string.Format(header, start, end, startFragment, endFragment) + html;
    }

    /// <summary>
    /// Ignores the header offsets and works on the decoded string. Text between the markers wins;
    /// otherwise the result is everything from the first &lt;html, otherwise the whole trimmed
    /// input. An end marker placed before the start marker counts as absent.
    /// </summary>
    public static string ExtractFragment(string cfHtml)
    {
        if (string.IsNullOrWhiteSpace(cfHtml))
            return string.Empty;

        int start = cfHtml.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        int end = cfHtml.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
        if (start >= 0 && end > start)
        {
            start += "<!--StartFragment-->".Length;
            return cfHtml[start..end].Trim();
        }

        int bodyStart = cfHtml.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
        if (bodyStart >= 0)
            return cfHtml[bodyStart..].Trim();

        return cfHtml.Trim();
    }

    public static string ToPlainPreview(string html, int maxChars = 180)
    {
        string fragment = ExtractFragment(html);
        // Tags are replaced with spaces before entities are decoded, so an encoded &lt;b&gt;
        // survives as literal text instead of being stripped. Whitespace runs then collapse before
        // truncation to maxChars.
        string stripped = StripTags().Replace(fragment, " ");
        stripped = WebUtility.HtmlDecode(stripped);
        stripped = CollapseSpace().Replace(stripped, " ").Trim();
        return TypeClassifier.BuildTextPreview(stripped, maxChars);
    }

    public static string WrapForBrowser(string htmlFragment)
    {
        string body = ExtractFragment(htmlFragment);
        // The fragment is embedded unescaped so it renders as markup. In the $$ raw string, single
        // CSS braces stay literal and only {{body}} interpolates.
        return $$"""
            <!DOCTYPE html>
            <html>
            <head>
              <meta charset="utf-8" />
              <style>
                html, body {
                  margin: 0; padding: 12px;
                  background: #0b0e18;
                  color: #dde3f0;
                  font: 13px/1.5 "Segoe UI", sans-serif;
                  overflow: auto;
                }
                img, video { max-width: 100%; height: auto; border-radius: 8px; }
                a { color: #f0952e; }
                pre, code { font-family: Cascadia Mono, Consolas, monospace; background: #1c2237; padding: 2px 4px; border-radius: 4px; }
                pre { padding: 10px; overflow: auto; }
                table { border-collapse: collapse; width: 100%; }
                td, th { border: 1px solid #2e3a58; padding: 6px 8px; }
              </style>
            </head>
            <body>{{body}}</body>
            </html>
            """;
    }

    /// <summary>
    /// Naive byte search that returns the first match offset, or -1. An empty needle matches at 0,
    /// and a needle longer than the haystack skips the loop.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle)
    {
        for (int i = 0; i <= haystack.Length - needle.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j])
                {
                    match = false;
                    break;
                }
            }
            if (match)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Treats any run from &lt; to the next &gt; as a tag.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex StripTags();

    [GeneratedRegex(@"\s+")]
    private static partial Regex CollapseSpace();
}

/*
 * Sorts captured text into Text, Link or Code, and builds the short previews and content hashes
 * stored with a clip. ClassifyText tests in a fixed order: empty, then link, then code. Language
 * detection checks for a shebang, then a code-shape heuristic plus keyword scoring; text that does
 * not look like code needs two keyword hits. HtmlClipboardHelper also relies on BuildTextPreview
 * for its plain previews.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GarvaRen.Core.Models;

namespace GarvaRen.Core.Services;

public static partial class TypeClassifier
{
    public static ClassificationResult ClassifyText(string text)
    {
        string trimmed = text.Trim();
        // Whitespace-only input yields a Text result with an empty preview.
        if (string.IsNullOrEmpty(trimmed))
        {
            return new ClassificationResult
            {
                Kind = ClipKind.Text,
                Preview = string.Empty
            };
        }

        // Links are tested before language detection, so a URL here is never scored as code.
        if (IsLink(trimmed))
        {
            return new ClassificationResult
            {
                Kind = ClipKind.Link,
                Preview = BuildLinkPreview(trimmed)
            };
        }

        string? language = DetectLanguage(trimmed);
        if (language is not null)
        {
            return new ClassificationResult
            {
                Kind = ClipKind.Code,
                Language = language,
                Preview = BuildTextPreview(trimmed)
            };
        }

        return new ClassificationResult
        {
            Kind = ClipKind.Text,
            Preview = BuildTextPreview(trimmed)
        };
    }

    public static string BuildTextPreview(string text, int maxChars = 180)
    {
        // Line endings are normalized first, so CRLF counts as one character. The cut is made on
        // UTF-16 units, and trailing space is trimmed before the ellipsis. Example: a 300-char
        // text with maxChars 180 keeps 180 chars plus …, so the result is at most 181 long.
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        return normalized.Length <= maxChars
            ? normalized
            : normalized[..maxChars].TrimEnd() + "…";
    }

    public static string BuildLinkPreview(string url)
    {
        // Input that is not an absolute URI falls back to a text preview.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
            return BuildTextPreview(url);

        // A root or empty path shows the host alone. Query and fragment are dropped, since only
        // AbsolutePath is used. Paths over 48 chars are cut to 45 plus ….
        string path = uri.AbsolutePath is "/" or "" ? string.Empty : uri.AbsolutePath;
        if (path.Length > 48)
            path = path[..45] + "…";

        return string.IsNullOrEmpty(path) ? uri.Host : $"{uri.Host}{path}";
    }

    /// <summary>
    /// Produces an uppercase hex SHA-256 of the UTF-8 bytes, in the same format as the byte
    /// overload, so ContentHash values compare directly.
    /// </summary>
    public static string ComputeHash(string content)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    public static string ComputeHash(byte[] content)
        => Convert.ToHexString(SHA256.HashData(content));

    public static bool IsLink(string text)
    {
        // Any space or newline disqualifies the text, so a sentence that contains a URL stays
        // Text.
        if (text.Contains('\n') || text.Contains(' '))
            return false;
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri))
            return false;
        // Only these three schemes count, so a Windows path that parses as an absolute file URI is
        // rejected.
        return uri.Scheme is "http" or "https" or "mailto";
    }

    public static string? DetectLanguage(string text)
    {
        // The Multiline ^ accepts a #! line anywhere in the text, and the pattern needs a trailing
        // newline, so a single trimmed #! line with nothing after it does not count.
        Match shebang = Shebang().Match(text);
        if (shebang.Success)
        {
            // Only the shebang line names the interpreter; the body may mention others.
            if (shebang.Value.Contains("python", StringComparison.OrdinalIgnoreCase))
                return "python";
            if (shebang.Value.Contains("node", StringComparison.OrdinalIgnoreCase)
                || shebang.Value.Contains("javascript", StringComparison.OrdinalIgnoreCase))
                return "javascript";
            // Any other interpreter on the shebang line defaults to bash.
            return "bash";
        }

        if (LooksLikeCode(text))
            return GuessLanguageFromHints(text) ?? "text";

        return GuessLanguageFromHints(text, requireStrongSignal: true);
    }

    private static bool LooksLikeCode(string text)
    {
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        // Single-line text shorter than 40 chars is never code.
        if (lines.Length < 2 && text.Length < 40)
            return false;

        double symbolRatio = text.Count(c => "{}[];()=>#@$".Contains(c)) / (double)Math.Max(text.Length, 1);
        int codeIndentedLines = lines.Count(l => l.StartsWith("  ") || l.StartsWith('\t'));
        // One signal suffices. Example: 100 chars with 5 chars from the symbol set is 0.05 > 0.04,
        // so the text counts as code.
        return symbolRatio > 0.04 || codeIndentedLines >= 2 || text.Contains("```");
    }

    private static string? GuessLanguageFromHints(string text, bool requireStrongSignal = false)
    {
        // All six scores are computed on every call. On a tie, the stable OrderByDescending keeps
        // the dictionary's enumeration order, which decides the winner.
        KeyValuePair<string, int> best = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["powershell"] = CountHints(text, PowerShellHints),
            ["javascript"] = CountHints(text, JavaScriptHints),
            ["python"] = CountHints(text, PythonHints),
            ["csharp"] = CountHints(text, CSharpHints),
            ["sql"] = CountHints(text, SqlHints),
            ["bash"] = CountHints(text, BashHints)
        }.OrderByDescending(kv => kv.Value).First();

        // Strong mode needs at least two distinct hints for the best language.
        int threshold = requireStrongSignal ? 2 : 1;
        if (best.Value < threshold)
            return null;
        return best.Key;
    }

    /// <summary>
    /// Counts distinct hints present, not occurrences, ignoring case. Lowercase "select … from"
    /// scores 2 for SQL, and "import " counts for both JavaScript and Python.
    /// </summary>
    private static int CountHints(string text, IEnumerable<string> hints)
    {
        int count = 0;
        foreach (string hint in hints)
        {
            if (text.Contains(hint, StringComparison.OrdinalIgnoreCase))
                count++;
        }
        return count;
    }

    [GeneratedRegex(@"^#!.+\n", RegexOptions.Multiline)]
    private static partial Regex Shebang();

    /// <summary>
    /// Hints are plain substrings, so "Get-" also matches inside words such as "target-".
    /// </summary>
    private static readonly string[] PowerShellHints =
    [
        "Get-", "Set-", "New-", "Remove-", "Write-Host", "Param(", "$PSScriptRoot", "CmdletBinding"
    ];

    private static readonly string[] JavaScriptHints =
    [
        "const ", "let ", "var ", "function ", "=>", "console.log", "require(", "import ", "export "
    ];

    private static readonly string[] PythonHints =
    [
        "def ", "import ", "from ", "print(", "self.", "__init__", "elif ", "lambda "
    ];

    /// <summary>
    /// "var " is in both the JavaScript and C# lists, so it raises both scores.
    /// </summary>
    private static readonly string[] CSharpHints =
    [
        "using ", "namespace ", "public class", "async Task", "Console.Write", "var ", "string[]"
    ];

    private static readonly string[] SqlHints =
    [
        "SELECT ", "INSERT ", "UPDATE ", "DELETE ", "FROM ", "WHERE ", "JOIN "
    ];

    private static readonly string[] BashHints =
    [
        "#!/bin/bash", "#!/usr/bin/env bash", "#!/bin/sh", "echo ", "chmod ", "sudo "
    ];
}

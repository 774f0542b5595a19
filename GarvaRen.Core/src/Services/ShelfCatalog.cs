/*
 * Decides which shelf chip an item belongs to, whether it matches a search, which time group it
 * falls in, and how its text is shown. The smart chips rest on text heuristics: Commands on the
 * detected code language, Config on line-shape regexes, and Secrets on keyword, token-prefix and
 * long-opaque-string checks. DisplayText reuses the secret check to mask content until it is
 * revealed.
 */
using System.Text.RegularExpressions;
using GarvaRen.Core.Models;

namespace GarvaRen.Core.Services;

/// <summary>
/// Shelf chip + timeline grouping, with smart detection for commands, config, and secrets.
/// </summary>
public static class ShelfCatalog
{
    public const string GroupLast15 = "last15";
    public const string GroupToday = "today";
    public const string GroupYesterday = "yesterday";
    public const string SecretMask = "••••••••••••";

    /// <summary>
    /// Matches a line that starts with a [section] header or with a key = value pair whose key uses
    /// word characters, dots or dashes. Multiline makes ^ anchor at every line.
    /// </summary>
    private static readonly Regex ConfigLine = new(
        @"^\s*(?:\[[^\]]+\]|[\w.\-]+\s*=\s*\S+)",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Needs a keyword as a whole word, then : or =, then a non-space value: "api_key: abc"
    /// matches, but a bare "password" does not.
    /// </summary>
    private static readonly Regex SecretHint = new(
        @"\b(password|passwd|secret|api[_-]?key|access[_-]?token|bearer)\b\s*[:=]\s*\S+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Requires one of three fixed prefixes followed by at least eight token characters.
    /// </summary>
    private static readonly Regex TokenShape = new(
        @"\b(?:sk-|xox[baprs]-|AKIA)[A-Za-z0-9_\-]{8,}\b",
        RegexOptions.CultureInvariant);

    public static bool IsCommand(ClipItem item)
    {
        if (item.Kind != ClipKind.Code)
            return false;
        string? lang = item.Language?.ToLowerInvariant();
        // Only Code items count, so a command captured as plain Text never appears under Commands.
        return lang is "powershell" or "bash" or "sql";
    }

    public static bool IsConfig(ClipItem item)
    {
        if (item.Kind is ClipKind.Link or ClipKind.Image or ClipKind.Files or ClipKind.Video)
            return false;

        // TextContent is preferred; Preview, which may be truncated, is the fallback.
        string text = item.TextContent ?? item.Preview;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        int hits = ConfigLine.Matches(text).Count;
        // Two config-shaped lines are enough. A single match counts only for one-line text that
        // contains =. Example: "debug = true" gives 1 hit, has = and no newline, so it is config;
        // a lone "[core]" line is not.
        return hits >= 2 || (hits == 1 && text.Contains('=', StringComparison.Ordinal) && !text.Contains('\n'));
    }

    public static bool IsSecret(ClipItem item)
    {
        if (item.Kind is ClipKind.Image or ClipKind.Files or ClipKind.Video)
            return false;

        string text = item.TextContent ?? item.Preview ?? string.Empty;
        if (SecretHint.IsMatch(text) || TokenShape.IsMatch(text))
            return true;

        string trimmed = text.Trim();
        // Without a keyword or prefix, a trimmed text of 32 or more characters made only of
        // letters, digits and -_./+= is treated as an opaque key. Any space or colon disqualifies
        // it.
        return trimmed.Length >= 32
            && trimmed.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or '/' or '+' or '=');
    }

    /// <summary>
    /// Unknown chip values fall through to true, like All.
    /// </summary>
    public static bool Matches(ClipItem item, ShelfChip chip) => chip switch
    {
        ShelfChip.All => true,
        ShelfChip.Commands => IsCommand(item),
        ShelfChip.Config => IsConfig(item),
        ShelfChip.Images => item.Kind == ClipKind.Image,
        ShelfChip.Links => item.Kind == ClipKind.Link,
        ShelfChip.Secrets => IsSecret(item),
        ShelfChip.Files => item.Kind == ClipKind.Files,
        ShelfChip.Video => item.Kind == ClipKind.Video,
        _ => true
    };

    public static bool MatchesSearch(ClipItem item, string query)
    {
        // A blank query matches everything.
        if (string.IsNullOrWhiteSpace(query))
            return true;

        string q = query.Trim();
        // Search reads raw content, not DisplayText, so a masked secret still matches on its
        // hidden text. KindName also makes "python" find code detected as python even when the
        // word is absent.
        return Contains(item.Preview, q)
            || Contains(item.TextContent, q)
            || Contains(item.HtmlContent, q)
            || Contains(item.Language, q)
            || Contains(item.FilesJson, q)
            || Contains(item.PinLabel, q)
            || Contains(KindName(item), q);
    }

    public static string GroupId(DateTimeOffset createdAt, DateTimeOffset now)
    {
        DateTimeOffset local = createdAt.ToLocalTime();
        DateTimeOffset nowLocal = now.ToLocalTime();
        // The 15-minute check runs before the date check. Example: created 23:59, now 00:05 the
        // next day gives last15. Future times fail nowLocal >= local and fall to the date test.
        if (nowLocal - local <= TimeSpan.FromMinutes(15) && nowLocal >= local)
            return GroupLast15;

        // Any other date, whether older or in the future, is grouped as yesterday.
        return local.Date == nowLocal.Date ? GroupToday : GroupYesterday;
    }

    /// <summary>
    /// Any id other than the first two, including unknown strings, is titled Yesterday.
    /// </summary>
    public static string GroupTitle(string groupId) => groupId switch
    {
        GroupLast15 => "Last 15 minutes",
        GroupToday => "Earlier today",
        _ => "Yesterday"
    };

    /// <summary>
    /// Code items show their detected language when one is set. Html items are labelled Rich.
    /// </summary>
    public static string KindName(ClipItem item) => item.Kind switch
    {
        ClipKind.Link => "Link",
        ClipKind.Code => string.IsNullOrEmpty(item.Language) ? "Code" : item.Language,
        ClipKind.Image => "Image",
        ClipKind.Video => "Video",
        ClipKind.Html => "Rich",
        ClipKind.Files => "Files",
        _ => "Text"
    };

    public static string DisplayText(ClipItem item, bool revealed)
    {
        // The mask has a fixed length, so it does not reveal the secret's length.
        if (IsSecret(item) && !revealed)
            return SecretMask;
        return item.TextContent ?? item.Preview ?? string.Empty;
    }

    /// <summary>
    /// A null field counts as no match instead of throwing.
    /// </summary>
    private static bool Contains(string? value, string query)
        => value?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
}

using System.Text.RegularExpressions;

namespace GarvaRen.Core.Rules;

/// <summary>
/// Strips HTML tags and normalizes whitespace. The two regexes are
/// generated at compile time via <see cref="GeneratedRegexAttribute"/>.
/// </summary>
public sealed partial class StripHtmlTagsRecipe : IRuleRecipe
{
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <inheritdoc/>
    public string Apply(string input)
    {
        // Tags become a space rather than nothing so words on either side stay apart, e.g.
        // "a<br>b" gives "a b".
        var withoutTags = Tags().Replace(input, " ");
        return Whitespace().Replace(withoutTags, " ").Trim();
    }
}

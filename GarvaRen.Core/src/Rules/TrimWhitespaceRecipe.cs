using System.Text.RegularExpressions;

namespace GarvaRen.Core.Rules;

/// <summary>
/// Trims leading/trailing whitespace and collapses internal runs to single space.
/// </summary>
public sealed partial class TrimWhitespaceRecipe : IRuleRecipe
{
    /// <summary>
    /// Matches tabs and line breaks as well as spaces, so multi-line text ends up on a single line.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex MultiSpace();

    /// <summary>
    /// Trims surrounding whitespace and collapses internal runs of whitespace to a single space.
    /// </summary>
    /// <param name="input">The text to trim.</param>
    /// <returns>The trimmed text.</returns>
    public string Apply(string input) => MultiSpace().Replace(input, " ").Trim();
}

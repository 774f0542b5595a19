using System.Text.RegularExpressions;

namespace GarvaRen.Core.Rules;

/// <summary>
/// Removes a leading shebang line (e.g. <c>#!/usr/bin/env bash\n</c>).
/// </summary>
public sealed partial class RemoveShebangRecipe : IRuleRecipe
{
    /// <summary>
    /// Without Multiline, ^ matches only at the start of the text, so only a leading "#!" line is
    /// removed; a final line with no trailing newline is never removed.
    /// </summary>
    [GeneratedRegex(@"^#!.+\n")]
    private static partial Regex Shebang();

    /// <summary>
    /// Removes an optional leading shebang line.
    /// </summary>
    /// <param name="input">The text to inspect and trim.</param>
    /// <returns>The input with any shebang prefix removed.</returns>
    public string Apply(string input) => Shebang().Replace(input, string.Empty, count: 1);
}

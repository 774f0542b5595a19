using System.Text.RegularExpressions;

namespace GarvaRen.Core.Rules;

/// <summary>
/// Removes a leading shebang line (e.g. <c>#!/usr/bin/env bash\n</c>).
/// </summary>
public sealed partial class RemoveShebangRecipe : IRuleRecipe
{
    /// <summary>
    /// Multiline lets ^ match after any newline, so count: 1 removes the first "#!" line anywhere;
    /// a final line with no trailing newline is never removed.
    /// </summary>
    [GeneratedRegex(@"^#!.+\n", RegexOptions.Multiline)]
    private static partial Regex Shebang();

    /// <summary>
    /// Removes an optional leading shebang line.
    /// </summary>
    /// <param name="input">The text to inspect and trim.</param>
    /// <returns>The input with any shebang prefix removed.</returns>
    public string Apply(string input) => Shebang().Replace(input, string.Empty, count: 1);
}

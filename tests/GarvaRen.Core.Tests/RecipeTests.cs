/*
 * Checks single text recipes through the IRuleRecipe interface.
 */
using GarvaRen.Core.Rules;

namespace GarvaRen.Core.Tests;

public class RecipeTests
{
    /// <summary>
    /// A shebang line with nothing after it is left unchanged.
    /// </summary>
    [Theory]
    [InlineData("#!/usr/bin/env bash\necho hi\n", "echo hi\n")]
    [InlineData("#!/bin/sh", "#!/bin/sh")]
    public void RemoveShebangDropsTheFirstShebangLine(string input, string expected)
        => Assert.Equal(expected, Apply(new RemoveShebangRecipe(), input));

    /// <summary>
    /// Tags become spaces, then whitespace is collapsed and trimmed.
    /// </summary>
    [Fact]
    public void StripHtmlTagsKeepsWordsApart()
        => Assert.Equal("a b c", Apply(new StripHtmlTagsRecipe(), " a<br>b  <i>c</i> "));

    [Fact]
    public void TrimWhitespaceCollapsesToOneLine()
        => Assert.Equal("a b c", Apply(new TrimWhitespaceRecipe(), "  a \t b\r\n c  "));

    private static string Apply(IRuleRecipe recipe, string input) => recipe.Apply(input);
}

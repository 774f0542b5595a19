/*
 * Tests ShelfCatalog, which sorts clips onto filter chips, spots config text and secrets, masks
 * secrets, matches search text, and groups clip times into last 15 minutes, earlier today and
 * yesterday. Clips are built bare, with the preview equal to the text, so each rule sees only the
 * fields it needs.
 */
using GarvaRen.Core.Models;
using GarvaRen.Core.Services;

namespace GarvaRen.Core.Tests;

public class ShelfCatalogTests
{
    private static ClipItem Clip(ClipKind kind, string? text = null, string? language = null)
        => new() { Kind = kind, TextContent = text, Preview = text ?? string.Empty, Language = language };

    [Fact]
    public void EachChipPicksItsClips()
    {
        var clips = new[]
        {
            Clip(ClipKind.Code, "ls -la | grep x", "bash"),
            Clip(ClipKind.Code, "var x = 1;", "csharp"),
            Clip(ClipKind.Text, "[core]\nname = GarvaRen"),
            Clip(ClipKind.Image),
            Clip(ClipKind.Link, "https://example.com/?a=b"),
            Clip(ClipKind.Text, "password: hunter2"),
            Clip(ClipKind.Files, "[\"C:\\\\a.txt\"]"),
            Clip(ClipKind.Video),
        };

        // KindName gives the language for code clips and the kind name otherwise, which tells the
        // two code clips apart.
        string[] Picked(ShelfChip chip) => clips.Where(c => ShelfCatalog.Matches(c, chip)).Select(ShelfCatalog.KindName).ToArray();

        Assert.Equal(8, Picked(ShelfChip.All).Length);
        // Only the bash clip counts as a command. The csharp clip fits no chip except All.
        Assert.Equal(["bash"], Picked(ShelfChip.Commands));
        Assert.Equal(["Text"], Picked(ShelfChip.Config));
        Assert.Equal(["Image"], Picked(ShelfChip.Images));
        Assert.Equal(["Link"], Picked(ShelfChip.Links));
        Assert.Equal(["Text"], Picked(ShelfChip.Secrets));
        Assert.Equal(["Files"], Picked(ShelfChip.Files));
        Assert.Equal(["Video"], Picked(ShelfChip.Video));
    }

    /// <summary>
    /// A single key=value line counts as config, as do two setting lines. A setting followed by a
    /// line of prose does not.
    /// </summary>
    [Theory]
    [InlineData("port=8080", true)]
    [InlineData("a=1\nb=2", true)]
    [InlineData("x = 1\nand then some prose", false)]
    [InlineData("just words", false)]
    public void ConfigNeedsTwoLinesOrOneLineSetting(string text, bool expected)
        => Assert.Equal(expected, ShelfCatalog.IsConfig(Clip(ClipKind.Text, text)));

    /// <summary>
    /// A secret label, a long enough sk- token, or a long unbroken base64-shaped run marks a
    /// secret. A short token or long prose with spaces does not.
    /// </summary>
    [Theory]
    [InlineData("access_token = abc123", true)]
    [InlineData("key sk-abcdefgh12345 here", true)]
    [InlineData("dGhpcyBpcyBhIHZlcnkgbG9uZyBiYXNlNjQ=", true)]
    [InlineData("sk-short", false)]
    [InlineData("a normal sentence that is longer than thirty-two characters", false)]
    public void SecretsAreSpottedByLabelTokenOrKeyShape(string text, bool expected)
        => Assert.Equal(expected, ShelfCatalog.IsSecret(Clip(ClipKind.Text, text)));

    [Fact]
    public void SecretMaskHidesUntilRevealedAndSkipsMedia()
    {
        var secret = Clip(ClipKind.Text, "api_key=abc123");

        Assert.Equal(ShelfCatalog.SecretMask, ShelfCatalog.DisplayText(secret, revealed: false));
        Assert.Equal("api_key=abc123", ShelfCatalog.DisplayText(secret, revealed: true));
        // An image clip is not a secret, even when its text looks like a password.
        Assert.False(ShelfCatalog.IsSecret(Clip(ClipKind.Image, "password=x")));
    }

    [Fact]
    public void SearchLooksAtTextLabelAndKindName()
    {
        var rich = new ClipItem { Kind = ClipKind.Html, Preview = "Hello", PinLabel = "Greeting" };

        // A blank query matches everything. Queries are trimmed and compared without case against
        // the preview, the pin label and the kind's display name, which for Html matches "rich".
        Assert.True(ShelfCatalog.MatchesSearch(rich, "  "));
        Assert.True(ShelfCatalog.MatchesSearch(rich, " hello "));
        Assert.True(ShelfCatalog.MatchesSearch(rich, "greet"));
        Assert.True(ShelfCatalog.MatchesSearch(rich, "rich"));
        Assert.False(ShelfCatalog.MatchesSearch(rich, "link"));
    }

    [Fact]
    public void TimeGroupsAndTitles()
    {
        // Noon today, so 13 hours back lands before midnight.
        var now = new DateTimeOffset(DateTime.Today.AddHours(12));

        string Group(TimeSpan ago) => ShelfCatalog.GroupId(now - ago, now);

        // Exactly 15 minutes ago still counts as the last 15 minutes. Sixteen minutes ago is
        // earlier today, and a time in the future also counts as today.
        Assert.Equal(ShelfCatalog.GroupLast15, Group(TimeSpan.FromMinutes(15)));
        Assert.Equal(ShelfCatalog.GroupToday, Group(TimeSpan.FromMinutes(16)));
        Assert.Equal(ShelfCatalog.GroupToday, Group(TimeSpan.FromMinutes(-5)));
        Assert.Equal(ShelfCatalog.GroupYesterday, Group(TimeSpan.FromHours(13)));
        // Anything before today, even 30 days back, goes into the yesterday group.
        Assert.Equal(ShelfCatalog.GroupYesterday, Group(TimeSpan.FromDays(30)));

        Assert.Equal("Last 15 minutes", ShelfCatalog.GroupTitle(ShelfCatalog.GroupLast15));
        Assert.Equal("Earlier today", ShelfCatalog.GroupTitle(ShelfCatalog.GroupToday));
        Assert.Equal("Yesterday", ShelfCatalog.GroupTitle(ShelfCatalog.GroupYesterday));
    }
}

/*
 * Tests the update logic: parsing and validating a release manifest, comparing stable versions,
 * building the feed URL from a base and a file name, checking the signer's certificate subject,
 * and telling how the app was started. Every kind of bad input is expected to end in
 * InvalidDataException rather than another exception type.
 */
using GarvaRen.Core.Updates;

namespace GarvaRen.Core.Tests;

public class UpdateLogicTests
{
    /// <summary>
    /// 88 characters: the base64 length of a 64-byte SHA-512 digest, including two padding signs.
    /// </summary>
    private static readonly string Sha = new string('A', 86) + "==";

    /// <summary>
    /// A raw string with $$, so single braces are JSON and double braces interpolate. Size is
    /// inserted unquoted so tests can inject a fraction or a quoted string. An empty sha argument
    /// means the valid default.
    /// </summary>
    private static string Manifest(string version = "1.2.3", string url = "GarvaRen-1.2.3-setup.exe",
        string sha = "", string size = "1024", string date = "2026-11-30T10:00:00Z")
        => $$"""{"version":"{{version}}","url":"{{url}}","sha512":"{{(sha == "" ? Sha : sha)}}","size":{{size}},"releaseDate":"{{date}}"}""";

    [Fact]
    public void ParseManifestTakesValidManifest()
    {
        var manifest = UpdateLogic.ParseManifest(Manifest(), UpdateArtifactKind.Setup);
        Assert.Equal(new UpdateManifest("1.2.3", "GarvaRen-1.2.3-setup.exe", Sha, 1024, "2026-11-30T10:00:00Z"), manifest);

        var portable = UpdateLogic.ParseManifest(Manifest(url: "GarvaRen-1.2.3-portable.zip"), UpdateArtifactKind.Portable);
        Assert.Equal("GarvaRen-1.2.3-portable.zip", portable.Url);
    }

    /// <summary>
    /// Each entry breaks one rule: JSON syntax, an array root, a portable file checked as setup, a
    /// two-part version, a short hash, a zero, fractional or quoted size, an unparsable date, or
    /// missing fields.
    /// </summary>
    public static TheoryData<string> BadManifests => new()
    {
        "{ not json",
        "[]",
        Manifest(url: "GarvaRen-1.2.3-portable.zip"),
        Manifest(version: "1.2", url: "GarvaRen-1.2-setup.exe"),
        Manifest(sha: "short=="),
        Manifest(size: "0"),
        Manifest(size: "1.5"),
        Manifest(size: "\"1024\""),
        Manifest(date: "someday"),
        """{"version":"1.2.3"}""",
    };

    [Theory]
    [MemberData(nameof(BadManifests))]
    public void ParseManifestRefusesBadManifests(string json)
        => Assert.Throws<InvalidDataException>(() => UpdateLogic.ParseManifest(json, UpdateArtifactKind.Setup));

    [Fact]
    public void CompareStableVersionsGoesComponentByComponent()
    {
        // Components compare as numbers, so 10 beats 9 and 3 loses to 40. A pre-release suffix is
        // refused.
        Assert.Equal(1, UpdateLogic.CompareStableVersions("1.10.0", "1.9.9"));
        Assert.Equal(-1, UpdateLogic.CompareStableVersions("1.2.3", "1.2.40"));
        Assert.Equal(0, UpdateLogic.CompareStableVersions("2.0.0", "2.0.0"));
        Assert.Throws<InvalidDataException>(() => UpdateLogic.CompareStableVersions("1.0.0-beta", "1.0.0"));
    }

    [Fact]
    public void ResolveFeedUrlAddsOneFileToTheBase()
    {
        // With no base given, the built-in base is used. The manifest file name for each kind is
        // appended after the base's trailing slash.
        Assert.Equal(
            new Uri("https://updates.example/downloads/clip/latest.json"),
            UpdateLogic.ResolveFeedUrl(UpdateLogic.ManifestFileName(UpdateArtifactKind.Setup)));
        Assert.Equal(
            new Uri("https://mirror.test/r/latest-portable.json"),
            UpdateLogic.ResolveFeedUrl(UpdateLogic.ManifestFileName(UpdateArtifactKind.Portable), "https://mirror.test/r/"));
    }

    /// <summary>
    /// Names with a path separator, "..", an empty name or a full URL are refused. So are a base
    /// without a trailing slash and a plain http base.
    /// </summary>
    [Theory]
    [InlineData("a/latest.json", null)]
    [InlineData("a\\latest.json", null)]
    [InlineData("..", null)]
    [InlineData("", null)]
    [InlineData("https://evil.test/latest.json", null)]
    [InlineData("latest.json", "https://updates.example/downloads/clip")]
    [InlineData("latest.json", "http://updates.example/downloads/clip/")]
    public void ResolveFeedUrlRefusesEscapes(string name, string? baseUrl)
        => Assert.Throws<InvalidDataException>(() => UpdateLogic.ResolveFeedUrl(name, baseUrl));

    /// <summary>
    /// Only a subject naming the expected organization passes. Another organization, or no subject,
    /// fails.
    /// </summary>
    [Theory]
    [InlineData("CN=GarvaRen, O=BelroRen LLC, C=US", true)]
    [InlineData("CN=GarvaRen, O=Other LLC", false)]
    [InlineData(null, false)]
    public void PublisherSubjectMustNameTheSigner(string? subject, bool expected)
        => Assert.Equal(expected, UpdateLogic.IsExpectedPublisherSubject(subject));

    [Fact]
    public void DetectRuntimeTellsDevelopmentInstalledAndPortable()
    {
        string appData = Path.Combine(Path.GetTempPath(), "appdata");

        // A blank path is development, and so is a path under bin/Release. A path in the vendor
        // and app folders under app data is installed; anything else is portable.
        Assert.Equal(UpdateRuntimeKind.Development, UpdateLogic.DetectRuntime(" ", appData));
        Assert.Equal(UpdateRuntimeKind.Development,
            UpdateLogic.DetectRuntime(Path.Combine(appData, "src", "bin", "Release", "GarvaRen.exe"), appData));
        Assert.Equal(UpdateRuntimeKind.Installed,
            UpdateLogic.DetectRuntime(Path.Combine(appData, "BelroRen", "GarvaRen", "GarvaRen.exe"), appData));
        Assert.Equal(UpdateRuntimeKind.Portable,
            UpdateLogic.DetectRuntime(Path.Combine(appData, "portable", "GarvaRen.exe"), appData));
    }
}

/*
 * Validates update data before an updater acts on it: parsing a manifest JSON into an
 * UpdateManifest, comparing stable versions, turning a bare release filename into a URL under the
 * feed directory, matching a signer subject against a fixed marker, and classifying how the
 * running executable was launched. ParseManifest ties its result to an artifact kind by requiring
 * the manifest's url to equal ExpectedFileName for that kind and version. Every check failure
 * throws InvalidDataException rather than returning a partial result. The type keeps no mutable
 * state.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarvaRen.Core.Updates;

/// <summary>
/// Validated contents of an update feed manifest.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string Url,
    string Sha512,
    long Size,
    string ReleaseDate);

/// <summary>Platform-free stable update policy and manifest validation.</summary>
public static class UpdateLogic
{
    /// <summary>
    /// Accepts exactly three dot-separated numbers without leading zeros and without prerelease or
    /// build suffixes, so "1.2.3" matches while "1.02.3" and "1.2.3-beta" do not; groups 1 to 3
    /// capture major, minor and patch.
    /// </summary>
    private static readonly Regex StableSemver = new("^(0|[1-9]\\d*)\\.(0|[1-9]\\d*)\\.(0|[1-9]\\d*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// 86 base64 characters plus "==" make 88 characters, which encode 64 bytes, the length of a
    /// SHA-512 digest; 64 mod 3 is 1, so two padding characters are required.
    /// </summary>
    private static readonly Regex Sha512Base64 = new("^[A-Za-z0-9+/]{86}==$", RegexOptions.CultureInvariant);
    public const string FeedBaseUrl = "https://updates.example/downloads/clip/";
    public const string SetupManifestFileName = "latest.json";
    public const string PortableManifestFileName = "latest-portable.json";
    public const string ExpectedPublisherMarker = "O=BelroRen LLC";

    /// <summary>Returns the manifest path for an artifact kind.</summary>
    public static string ManifestFileName(UpdateArtifactKind kind) =>
        kind == UpdateArtifactKind.Setup ? SetupManifestFileName : PortableManifestFileName;

    /// <summary>Returns the stable filename for an artifact kind and version.</summary>
    public static string ExpectedFileName(UpdateArtifactKind kind, string version) => kind == UpdateArtifactKind.Setup
        ? $"GarvaRen-{version}-setup.exe"
        : $"GarvaRen-{version}-portable.zip";

    /// <summary>Compares two stable major.minor.patch versions.</summary>
    /// <returns>Less than zero when <paramref name="left"/> is older.</returns>
    public static int CompareStableVersions(string left, string right)
    {
        var x = StableSemver.Match(left);
        var y = StableSemver.Match(right);
        if (!x.Success || !y.Success)
        {
            throw new InvalidDataException("Update versions must use stable semantic versioning.");
        }

        // Compares major, then minor, then patch as integers, stopping at the first difference, so
        // "1.10.0" against "1.9.2" gives 10 - 9 = 1 and returns 1, where a string comparison would
        // rank it older.
        for (var index = 1; index <= 3; index++)
        {
            var difference = int.Parse(x.Groups[index].Value, CultureInfo.InvariantCulture) -
                int.Parse(y.Groups[index].Value, CultureInfo.InvariantCulture);
            if (difference != 0)
            {
                return Math.Sign(difference);
            }
        }

        return 0;
    }

    /// <summary>Parses and authenticates the expected release filename.</summary>
    public static UpdateManifest ParseManifest(string json, UpdateArtifactKind kind)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            // Malformed JSON is reported with the same exception type and message as every other
            // manifest failure, so callers handle a single failure kind.
            throw new InvalidDataException("Update manifest is invalid.");
        }

        // The using block disposes the parsed document on both the return path and every throw
        // below.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("Update manifest is invalid.");
            }

            var version = RequiredString(root, "version");
            var url = RequiredString(root, "url");
            var sha512 = RequiredString(root, "sha512");
            var releaseDate = RequiredString(root, "releaseDate");
            // The raw-text check rejects a value such as 1024.0, which would otherwise count as a
            // number; TryGetInt64 then rejects values outside the long range.
            if (!root.TryGetProperty("size", out var sizeElement) ||
                sizeElement.ValueKind != JsonValueKind.Number ||
                sizeElement.GetRawText().Contains('.', StringComparison.Ordinal) ||
                !sizeElement.TryGetInt64(out var size))
            {
                throw new InvalidDataException("Update manifest is invalid.");
            }

            // Binding url to ExpectedFileName means a manifest for version 1.2.3 of the Setup kind
            // must name exactly "GarvaRen-1.2.3-setup.exe"; the date only has to parse and is
            // returned as its original string.
            if (!StableSemver.IsMatch(version) ||
                url != ExpectedFileName(kind, version) ||
                !Sha512Base64.IsMatch(sha512) ||
                size <= 0 ||
                !DateTimeOffset.TryParse(releaseDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
            {
                throw new InvalidDataException("Update manifest is invalid.");
            }

            return new UpdateManifest(version, url, sha512, size, releaseDate);
        }
    }

    /// <summary>
    /// Resolves a manifest URL without accepting paths, URL components, an
    /// authority change, or a file outside the expected release directory.
    /// </summary>
    public static Uri ResolveFeedUrl(string relativeFileName, string? baseUrl = null)
    {
        // Without a trailing slash, relative resolution would replace the last path segment of the
        // base, putting the file in the parent directory, so such a base is rejected.
        var configuredBase = baseUrl ?? FeedBaseUrl;
        if (!configuredBase.EndsWith('/'))
        {
            throw new InvalidDataException("Update URL is outside the configured release directory.");
        }

        // The name must be a single non-empty segment: separators, ".." and absolute URIs are
        // refused before resolution.
        if (string.IsNullOrEmpty(relativeFileName) ||
            relativeFileName.Contains('/') ||
            relativeFileName.Contains('\\') ||
            relativeFileName.Contains("..", StringComparison.Ordinal) ||
            Uri.TryCreate(relativeFileName, UriKind.Absolute, out _))
        {
            throw new InvalidDataException("Update URL is outside the configured release directory.");
        }

        var baseUri = new Uri(configuredBase, UriKind.Absolute);
        var resolved = new Uri(baseUri, relativeFileName);
        // The resolved URI must use https, keep the base host, compared in IDN form, and stay
        // under the base path; an http base therefore always fails here.
        if (!string.Equals(resolved.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(resolved.IdnHost, baseUri.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            !resolved.AbsolutePath.StartsWith(baseUri.AbsolutePath, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Update URL is outside the configured release directory.");
        }

        return resolved;
    }

    /// <summary>Checks the immutable release signer marker.</summary>
    public static bool IsExpectedPublisherSubject(string? subject) =>
        subject?.Contains(ExpectedPublisherMarker, StringComparison.Ordinal) ?? false;

    /// <summary>Detects whether a process path is the exact installed executable.</summary>
    public static UpdateRuntimeKind DetectRuntime(string? processPath, string localAppData)
    {
        // An empty or missing process path is classified as Development rather than raising an
        // error.
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return UpdateRuntimeKind.Development;
        }

        var process = Path.GetFullPath(processPath);
        // Any executable running from a bin\Debug\ or bin\Release\ directory, in any letter case,
        // counts as a development build.
        if (process.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}Debug{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) ||
            process.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
        {
            return UpdateRuntimeKind.Development;
        }

        // Both paths go through GetFullPath so that equivalent spellings compare equal; any other
        // location, including a copy of the same executable elsewhere, is treated as Portable.
        var installed = Path.GetFullPath(Path.Combine(localAppData, "BelroRen", "GarvaRen", "GarvaRen.exe"));
        return string.Equals(process, installed, StringComparison.OrdinalIgnoreCase)
            ? UpdateRuntimeKind.Installed
            : UpdateRuntimeKind.Portable;
    }

    /// <summary>
    /// A missing property, a non-string value and a null value all raise the same manifest
    /// exception.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Update manifest is invalid.");
        }

        return value.GetString() ?? throw new InvalidDataException("Update manifest is invalid.");
    }
}

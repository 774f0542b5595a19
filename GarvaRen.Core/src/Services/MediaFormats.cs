/*
 * Classifies a path as video or image by its extension alone, case-insensitively, without touching
 * the file. Path.GetExtension keeps the dot, which matches the set entries; a path with no
 * extension yields an empty string and matches neither set.
 */
namespace GarvaRen.Core.Services;

/// <summary>Extensions treated as inline media when copied from Explorer.</summary>
public static class MediaFormats
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".webm", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".mpeg", ".mpg"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff"
    };

    public static bool IsVideoFile(string path)
        => VideoExtensions.Contains(Path.GetExtension(path));

    public static bool IsImageFile(string path)
        => ImageExtensions.Contains(Path.GetExtension(path));
}

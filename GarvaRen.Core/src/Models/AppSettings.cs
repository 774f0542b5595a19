/*
 * Holds the user's preferences, with defaults set by property initializers. SettingsService
 * serializes it to JSON, so a property absent from the stored file keeps its initializer value.
 * The object is mutable, and Update edits it in place.
 */
namespace GarvaRen.Core.Models;

public sealed class AppSettings
{
    public const int DefaultMaxHistory = 200;
    public const int DefaultKeystrokeDelayMs = 2000;
    public const int DefaultKeystrokeCharDelayMs = 0;

    public int MaxHistory { get; set; } = DefaultMaxHistory;
    public bool AutoPaste { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool FollowSystemTheme { get; set; } = true;
    public bool CapturePaused { get; set; }
    public int KeystrokeDelayMs { get; set; } = DefaultKeystrokeDelayMs;
    public int KeystrokeCharDelayMs { get; set; } = DefaultKeystrokeCharDelayMs;
    public bool ShelfExpanded { get; set; }
    public bool PinsCollapsed { get; set; }
    public List<string> CollapsedGroups { get; set; } = [];
}

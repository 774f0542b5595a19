/*
 * Describes one captured clipboard entry together with its pin state. ShelfCatalog reads its kind,
 * text fields and labels for chip filtering, search and display.
 */
namespace GarvaRen.Core.Models;

public sealed class ClipItem
{
    /// <summary>
    /// Each construction gets a fresh Guid, unless a caller assigns Id afterwards.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public ClipKind Kind { get; set; }
    public string Preview { get; set; } = string.Empty;
    public string? TextContent { get; set; }
    public string? HtmlContent { get; set; }
    public string? Language { get; set; }
    public string? ImagePath { get; set; }
    public string? MediaPath { get; set; }
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    public string? FilesJson { get; set; }
    public string ContentHash { get; set; } = string.Empty;
    /// <summary>
    /// Stored as UTC; ShelfCatalog.GroupId converts it to local time before choosing a time group.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool IsPinned { get; set; }
    public string? PinLabel { get; set; }
    public int? PinOrder { get; set; }

    /// <summary>
    /// A non-null MediaPath wins even when ImagePath is also set.
    /// </summary>
    public string? PrimaryMediaPath => MediaPath ?? ImagePath;
}

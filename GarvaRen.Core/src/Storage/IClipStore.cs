/*
 * Contract for async ClipItem storage keyed by Guid: optional-search listing, upsert, pinning and
 * pin order, text edits, deletion, restore, clearing and trimming.
 */
using GarvaRen.Core.Models;

namespace GarvaRen.Core.Storage;

public interface IClipStore
{
    Task InitializeAsync();
    Task<IReadOnlyList<ClipItem>> GetAllAsync(string? search = null);
    Task<ClipItem?> GetAsync(Guid id);
    /// <summary>
    /// The history limit is passed with each call rather than held by the contract.
    /// </summary>
    Task<ClipItem> UpsertAsync(ClipItem item, int maxHistory);
    Task SetPinnedAsync(Guid id, bool pinned, string? pinLabel = null);
    Task SetPinOrderAsync(IReadOnlyList<Guid> orderedPinIds);
    Task UpdateTextAsync(Guid id, string text, string? html, string? preview, ClipKind kind, string? language, string hash);
    Task DeleteAsync(Guid id, bool deleteMedia = true);
    Task RestoreAsync(ClipItem item);
    void DiscardMedia(IEnumerable<ClipItem> items);
    Task<IReadOnlyList<ClipItem>> ClearAsync(bool includePinned, bool deleteMedia = true);
    Task TrimAsync(int maxHistory);
}

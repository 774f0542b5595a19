/*
 * Exercises the SQLite-backed clip history end to end: inserting and merging repeats, trimming to
 * a limit, ordering with pins first, search, delete and restore, clear, and pin numbering. xUnit
 * creates a new instance for each test, so every test gets its own temporary directory and freshly
 * initialized store, which is disposed and removed afterwards. Clips are built with the same
 * classifier and hash the capture path uses. Their times are offsets from one fixed base, so
 * ordering is deterministic.
 */
using GarvaRen.Core.Models;
using GarvaRen.Core.Services;
using GarvaRen.Core.Storage;

namespace GarvaRen.Core.Tests;

public sealed class ClipStoreTests : IAsyncLifetime
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "garvaren-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before every test.
    /// </summary>
    private ClipStore _store = null!;

    public async Task InitializeAsync()
    {
        _store = new ClipStore(_dir);
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        // The store is disposed first so nothing in it is still using the directory when the
        // directory is deleted.
        await _store.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>Builds a clip the way the capture service does for copied text.</summary>
    private static ClipItem Text(string text, int minute)
    {
        var classification = TypeClassifier.ClassifyText(text);
        return new ClipItem
        {
            Kind = classification.Kind,
            Preview = classification.Preview,
            TextContent = text,
            Language = classification.Language,
            ContentHash = TypeClassifier.ComputeHash(text),
            CreatedAt = T0.AddMinutes(minute),
        };
    }

    /// <summary>
    /// The default limit is well above any test's clip count, so trimming only happens where a test
    /// lowers it.
    /// </summary>
    private async Task<ClipItem> Add(string text, int minute, int maxHistory = 200)
        => await _store.UpsertAsync(Text(text, minute), maxHistory);

    /// <summary>
    /// Returns the texts in the store's own order, which the tests assert: pinned clips first, then
    /// the rest newest first.
    /// </summary>
    private async Task<string[]> Texts(string? search = null)
        => (await _store.GetAllAsync(search)).Select(i => i.TextContent!).ToArray();

    [Fact]
    public async Task CopiedTextIsStoredAndReadBack()
    {
        var stored = await Add("https://example.com/a", 0);

        var read = await _store.GetAsync(stored.Id);
        Assert.NotNull(read);
        Assert.Equal(ClipKind.Link, read.Kind);
        Assert.Equal("example.com/a", read.Preview);
        Assert.Equal(T0, read.CreatedAt);
        Assert.Equal(stored.ContentHash, read.ContentHash);
    }

    [Fact]
    public async Task RepeatOfNewestUnpinnedClipIsMerged()
    {
        // The same text gives the same hash, so the repeat updates the existing row and moves its
        // time to minute 5 instead of adding a row.
        var first = await Add("same", 0);
        var second = await Add("same", 5);

        Assert.Equal(first.Id, second.Id);
        var all = await _store.GetAllAsync();
        Assert.Single(all);
        Assert.Equal(T0.AddMinutes(5), all[0].CreatedAt);
    }

    [Fact]
    public async Task RepeatIsAddedAgainWhenNewestIsPinnedOrDifferent()
    {
        var pinned = await Add("same", 0);
        await _store.SetPinnedAsync(pinned.Id, true);
        // Traced: a pinned newest clip is never merged into, so minute 1 adds a row. "other" then
        // breaks the run, so minute 3 is added again. Unpinned rows come back newest first, after
        // the pin.
        await Add("same", 1);
        await Add("other", 2);
        await Add("same", 3);

        Assert.Equal(["same", "same", "other", "same"], await Texts());
    }

    [Fact]
    public async Task InsertsPastMaxHistoryTrimOldestUnpinnedOnly()
    {
        // With a limit of 2 the pinned clip is neither counted nor removed. After "c" the oldest
        // unpinned clip, "a", goes, leaving pinned, c, b.
        var pinned = await Add("pinned", 0, maxHistory: 2);
        await _store.SetPinnedAsync(pinned.Id, true);
        await Add("a", 1, maxHistory: 2);
        await Add("b", 2, maxHistory: 2);
        await Add("c", 3, maxHistory: 2);

        Assert.Equal(["pinned", "c", "b"], await Texts());

        // A limit of zero removes nothing.
        await _store.TrimAsync(0);
        Assert.Equal(3, (await Texts()).Length);
    }

    [Fact]
    public async Task GetAllPutsPinsFirstByOrderAndSearchesText()
    {
        var one = await Add("Alpha one", 0);
        var two = await Add("beta two", 1);
        await Add("gamma three", 2);
        await _store.SetPinnedAsync(two.Id, true);
        // Pinning "two" first gives it pin order 0 and "one" order 1, so pins are listed in the
        // order they were pinned, not by time.
        await _store.SetPinnedAsync(one.Id, true, "label-x");

        Assert.Equal(["beta two", "Alpha one", "gamma three"], await Texts());
        // Store search ignores case and also looks at the pin label. It uses the query untrimmed:
        // " t" matches "beta two" and "gamma three" but not "Alpha one".
        Assert.Equal(["Alpha one"], await Texts("ALPHA"));
        Assert.Equal(["Alpha one"], await Texts("label-x"));
        Assert.Equal(["beta two", "gamma three"], await Texts(" t"));
    }

    [Fact]
    public async Task DeleteRemovesRowAndMediaFileUnlessAskedNotTo()
    {
        var image = await AddImage(0);
        var kept = await AddImage(1);

        await _store.DeleteAsync(image.Id);
        await _store.DeleteAsync(kept.Id, deleteMedia: false);

        Assert.Empty(await _store.GetAllAsync());
        // By default the image file is deleted too; deleteMedia: false leaves it on disk.
        Assert.False(File.Exists(image.ImagePath));
        Assert.True(File.Exists(kept.ImagePath));
    }

    private async Task<ClipItem> AddImage(int minute)
    {
        var id = Guid.NewGuid();
        var path = _store.CreateImagePath(id);
        await File.WriteAllBytesAsync(path, [(byte)minute, 1, 2]);
        // The hash is taken from the unique file path, so two images never look like a repeat and
        // get merged.
        return await _store.UpsertAsync(new ClipItem
        {
            Id = id,
            Kind = ClipKind.Image,
            Preview = "1×1 PNG",
            ImagePath = path,
            ContentHash = TypeClassifier.ComputeHash(path),
            CreatedAt = T0.AddMinutes(minute),
        }, 200);
    }

    [Fact]
    public async Task RestoreBringsDeletedClipBackAsItWas()
    {
        var clip = await Add("keep me", 0);
        await _store.SetPinnedAsync(clip.Id, true, "mine");
        var before = (await _store.GetAsync(clip.Id))!;

        await _store.DeleteAsync(clip.Id);
        // Restore takes the snapshot read before deletion and puts back the same id, time, label
        // and pin state.
        await _store.RestoreAsync(before);

        var after = (await _store.GetAsync(clip.Id))!;
        Assert.Equal(
            (before.Kind, before.TextContent, before.CreatedAt, before.IsPinned, before.PinLabel, before.PinOrder),
            (after.Kind, after.TextContent, after.CreatedAt, after.IsPinned, after.PinLabel, after.PinOrder));
        // Restoring while a row with that id already exists fails in SQLite instead of overwriting
        // it.
        await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => _store.RestoreAsync(before));
    }

    [Fact]
    public async Task ClearKeepsPinnedUnlessIncluded()
    {
        var pinned = await Add("pinned", 0);
        await _store.SetPinnedAsync(pinned.Id, true);
        await Add("loose", 1);

        // Clear returns what it removed. The first call leaves pinned clips; the second call
        // removes them as well.
        var removed = await _store.ClearAsync(includePinned: false);
        Assert.Equal(["loose"], removed.Select(i => i.TextContent));
        Assert.Equal(["pinned"], await Texts());

        removed = await _store.ClearAsync(includePinned: true);
        Assert.Equal(["pinned"], removed.Select(i => i.TextContent));
        Assert.Empty(await _store.GetAllAsync());
    }

    [Fact]
    public async Task CallsBeforeInitializeThrow()
    {
        // A second store on the same directory that is never initialized: every call throws until
        // InitializeAsync has run.
        await using var store = new ClipStore(_dir);

        await Assert.ThrowsAsync<InvalidOperationException>(() => store.GetAllAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.UpsertAsync(Text("x", 0), 10));
    }

    [Fact]
    public async Task PinningNumbersInOrderAndUnpinningKeepsLabel()
    {
        var a = await Add("a", 0);
        var b = await Add("b", 1);
        await _store.SetPinnedAsync(a.Id, true, "first");
        await _store.SetPinnedAsync(b.Id, true);
        // Pinning a clip that is already pinned changes nothing, so the "ignored" label is not
        // applied.
        await _store.SetPinnedAsync(a.Id, true, "ignored");

        var pinnedA = (await _store.GetAsync(a.Id))!;
        Assert.Equal((true, 0, "first"), (pinnedA.IsPinned, pinnedA.PinOrder, pinnedA.PinLabel));
        Assert.Equal(1, (await _store.GetAsync(b.Id))!.PinOrder);

        // Unpinning clears the pin order but keeps the label.
        await _store.SetPinnedAsync(a.Id, false);
        var unpinned = (await _store.GetAsync(a.Id))!;
        Assert.Equal((false, null, "first"), (unpinned.IsPinned, unpinned.PinOrder, unpinned.PinLabel));

        // Re-pinning takes the next free number, 2, not the clip's old 0.
        await _store.SetPinnedAsync(a.Id, true);
        Assert.Equal(2, (await _store.GetAsync(a.Id))!.PinOrder);
    }

    [Fact]
    public async Task SetPinOrderReordersAndPins()
    {
        var a = await Add("a", 0);
        var b = await Add("b", 1);
        var c = await Add("c", 2);
        await _store.SetPinnedAsync(a.Id, true);
        await _store.SetPinnedAsync(b.Id, true);

        // The list order becomes the pin order, and "c", which was unpinned, becomes pinned.
        await _store.SetPinOrderAsync([c.Id, b.Id, a.Id]);

        Assert.Equal(["c", "b", "a"], await Texts());
        Assert.All(await _store.GetAllAsync(), i => Assert.True(i.IsPinned));
    }

    [Fact]
    public async Task UpdateTextReplacesContentAndClassification()
    {
        var clip = await Add("plain words", 0);
        const string code = "#!/bin/bash\necho hi";
        var classification = TypeClassifier.ClassifyText(code);

        // The caller supplies the new preview, kind, language and hash. The store saves them and
        // keeps CreatedAt unchanged.
        await _store.UpdateTextAsync(clip.Id, code, null, classification.Preview,
            classification.Kind, classification.Language, TypeClassifier.ComputeHash(code));

        var updated = (await _store.GetAsync(clip.Id))!;
        Assert.Equal((code, ClipKind.Code, "bash"), (updated.TextContent, updated.Kind, updated.Language));
        Assert.Equal(TypeClassifier.ComputeHash(code), updated.ContentHash);
        Assert.Equal(clip.CreatedAt, updated.CreatedAt);
    }
}

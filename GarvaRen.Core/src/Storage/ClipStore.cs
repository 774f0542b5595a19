using Microsoft.Data.Sqlite;
using GarvaRen.Core.Models;

namespace GarvaRen.Core.Storage;

public sealed class ClipStore : IClipStore, IAsyncDisposable
{
    private readonly string _dbPath;
    private readonly string _mediaDir;
    private SqliteConnection? _connection;

    private const string SelectSql = """
SELECT Id, Kind, Preview, TextContent, HtmlContent, Language, ImagePath, MediaPath,
       ImageWidth, ImageHeight, FilesJson, ContentHash, IsPinned, CreatedAt, PinLabel, PinOrder
FROM clips
""";

    public ClipStore(string? dataDirectory = null)
    {
        var root = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "garvaren");
        Directory.CreateDirectory(root);
        _mediaDir = Path.Combine(root, "media");
        Directory.CreateDirectory(_mediaDir);
        _dbPath = Path.Combine(root, "clips.db");
    }

    public string MediaDirectory => _mediaDir;

    public async Task InitializeAsync()
    {
        SQLitePCL.Batteries_V2.Init();
        _connection = new SqliteConnection($"Data Source={_dbPath}");
        await _connection.OpenAsync().ConfigureAwait(false);

        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS clips (
    Id TEXT PRIMARY KEY NOT NULL,
    Kind INTEGER NOT NULL,
    Preview TEXT NOT NULL,
    TextContent TEXT NULL,
    HtmlContent TEXT NULL,
    Language TEXT NULL,
    ImagePath TEXT NULL,
    MediaPath TEXT NULL,
    ImageWidth INTEGER NULL,
    ImageHeight INTEGER NULL,
    FilesJson TEXT NULL,
    ContentHash TEXT NOT NULL,
    IsPinned INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_clips_CreatedAt ON clips(CreatedAt DESC);
CREATE INDEX IF NOT EXISTS IX_clips_Pinned ON clips(IsPinned DESC, CreatedAt DESC);
""";
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

        // CREATE TABLE IF NOT EXISTS leaves an older table as it was, so columns added later are
        // patched in one by one. PinLabel and PinOrder exist only through this step.
        await EnsureColumnAsync("HtmlContent", "TEXT").ConfigureAwait(false);
        await EnsureColumnAsync("MediaPath", "TEXT").ConfigureAwait(false);
        await EnsureColumnAsync("PinLabel", "TEXT").ConfigureAwait(false);
        await EnsureColumnAsync("PinOrder", "INTEGER").ConfigureAwait(false);
    }

    private async Task EnsureColumnAsync(string name, string type)
    {
        await using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(clips);";
        await using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
        {
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                if (string.Equals(reader.GetString(1), name, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            reader.Close();
        }

        await using var alter = _connection.CreateCommand();
        // The name and type are spliced into the SQL text because ALTER TABLE cannot take
        // parameters, so they must only ever be constants.
        alter.CommandText = $"ALTER TABLE clips ADD COLUMN {name} {type};";
        await alter.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ClipItem>> GetAllAsync(string? search = null)
    {
        EnsureOpen();
        await using var cmd = _connection!.CreateCommand();
        if (string.IsNullOrWhiteSpace(search))
        {
            // PinOrder sorts NULLs first in SQLite, but only unpinned rows have NULL order and
            // they already sort after pinned rows.
            cmd.CommandText = SelectSql + " ORDER BY IsPinned DESC, PinOrder, CreatedAt DESC;";
        }
        else
        {
            cmd.CommandText = SelectSql + """
 WHERE Preview LIKE $q OR TextContent LIKE $q OR HtmlContent LIKE $q
       OR Language LIKE $q OR FilesJson LIKE $q OR PinLabel LIKE $q
ORDER BY IsPinned DESC, PinOrder, CreatedAt DESC;
""";
            // % and _ inside the search text are not escaped, so they act as LIKE wildcards.
            // SQLite LIKE is case-insensitive only for ASCII letters.
            cmd.Parameters.AddWithValue("$q", "%" + search.Trim() + "%");
        }

        var list = new List<ClipItem>();
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
            list.Add(ReadItem(reader));
        return list;
    }

    public async Task<ClipItem?> GetAsync(Guid id)
    {
        EnsureOpen();
        await using var cmd = _connection!.CreateCommand();
        cmd.CommandText = SelectSql + " WHERE Id = $id LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        return await reader.ReadAsync().ConfigureAwait(false) ? ReadItem(reader) : null;
    }

    public async Task<ClipItem> UpsertAsync(ClipItem item, int maxHistory)
    {
        EnsureOpen();

        // Only the single newest row is compared, so a repeat of an older entry is inserted as a
        // new row. A pinned newest row is never merged, so the pinned copy keeps its timestamp and
        // a fresh unpinned row is added.
        await using var latestCmd = _connection!.CreateCommand();
        latestCmd.CommandText = "SELECT Id, ContentHash, IsPinned FROM clips " +
                                "ORDER BY CreatedAt DESC LIMIT 1;";
        await using (var reader = await latestCmd.ExecuteReaderAsync().ConfigureAwait(false))
        {
            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                var latestHash = reader.GetString(1);
                var latestPinned = reader.GetInt64(2) == 1L;
                if (!latestPinned && string.Equals(latestHash, item.ContentHash, StringComparison.Ordinal))
                {
                    var existingId = Guid.Parse(reader.GetString(0));
                    // The reader must be closed before running another command on the same
                    // connection.
                    reader.Close();

                    await using var bump = _connection.CreateCommand();
                    bump.CommandText = "UPDATE clips SET CreatedAt = $ts, Preview = $preview WHERE Id = $id;";
                    // The round-trip "O" format keeps the offset, and within one offset these
                    // strings sort in time order, which the CreatedAt ordering relies on.
                    bump.Parameters.AddWithValue("$ts", item.CreatedAt.ToString("O"));
                    bump.Parameters.AddWithValue("$preview", item.Preview);
                    bump.Parameters.AddWithValue("$id", existingId.ToString());
                    await bump.ExecuteNonQueryAsync().ConfigureAwait(false);
                    item.Id = existingId;
                    // The merged row keeps its original content and media paths; only CreatedAt
                    // and Preview come from the new item. TrimAsync is skipped here because the
                    // row count does not change.
                    return (await GetAsync(existingId).ConfigureAwait(false))!;
                }
            }
        }

        await using var cmd = _connection!.CreateCommand();
        cmd.CommandText = """
INSERT INTO clips
(Id, Kind, Preview, TextContent, HtmlContent, Language, ImagePath, MediaPath, ImageWidth, ImageHeight,
 FilesJson, ContentHash, IsPinned, CreatedAt, PinLabel, PinOrder)
VALUES
($id, $kind, $preview, $text, $html, $lang, $image, $media, $w, $h, $files, $hash, $pin, $ts, $pinLabel, $pinOrder);
""";
        BindItem(cmd, item);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

        await TrimAsync(maxHistory).ConfigureAwait(false);
        return item;
    }

    public async Task SetPinnedAsync(Guid id, bool pinned, string? pinLabel = null)
    {
        EnsureOpen();
        await using var cmd = _connection!.CreateCommand();
        if (pinned)
        {
            // The first pin gets order 0 (MAX is NULL, so -1 + 1). Later pins get max + 1, e.g.
            // orders 0,1,4 give 5. COALESCE keeps an existing order and label, so re-pinning does
            // not move an item or overwrite its label.
            cmd.CommandText = "UPDATE clips " +
                              "SET IsPinned = 1, " +
                              "    PinOrder = COALESCE(PinOrder, (SELECT IFNULL(MAX(PinOrder), -1) + 1 FROM clips)), " +
                              "    PinLabel = COALESCE(PinLabel, $label) " +
                              "WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$label", (object?)pinLabel ?? DBNull.Value);
        }
        else
        {
            // Unpinning clears PinOrder but keeps PinLabel, so a later pin brings the old label
            // back.
            cmd.CommandText = "UPDATE clips SET IsPinned = 0, PinOrder = NULL WHERE Id = $id;";
        }

        cmd.Parameters.AddWithValue("$id", id.ToString());
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task SetPinOrderAsync(IReadOnlyList<Guid> orderedPinIds)
    {
        EnsureOpen();
        for (var i = 0; i < orderedPinIds.Count; i++)
        {
            await using var cmd = _connection!.CreateCommand();
            // Each id gets its list index as its order and is marked pinned. Pinned ids left out
            // of the list keep their old order, which may tie with the new values. The updates are
            // separate commands, not one transaction.
            cmd.CommandText = "UPDATE clips SET PinOrder = $order, IsPinned = 1 WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$order", i);
            cmd.Parameters.AddWithValue("$id", orderedPinIds[i].ToString());
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }

    public async Task UpdateTextAsync(Guid id, string text, string? html, string preview,
        ClipKind kind, string? language, string hash)
    {
        EnsureOpen();
        await using var cmd = _connection!.CreateCommand();
        cmd.CommandText = """
UPDATE clips
SET TextContent = $text, HtmlContent = $html, Preview = $preview, Kind = $kind,
    Language = $lang, ContentHash = $hash
WHERE Id = $id;
""";
        cmd.Parameters.AddWithValue("$text", text);
        cmd.Parameters.AddWithValue("$html", (object?)html ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$preview", preview);
        cmd.Parameters.AddWithValue("$kind", (int)kind);
        cmd.Parameters.AddWithValue("$lang", (object?)language ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$hash", hash);
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, bool deleteMedia = true)
    {
        EnsureOpen();
        // The row is read before the delete so its media paths are still known afterwards. A
        // missing id deletes nothing and no files are touched.
        var existing = await GetAsync(id).ConfigureAwait(false);
        await using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "DELETE FROM clips WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        if (deleteMedia) DeleteMedia(existing);
    }

    /// <summary>
    /// The item is put back with its original Id, timestamp and pin state. An Id that already
    /// exists makes the insert fail on the primary key.
    /// </summary>
    public async Task RestoreAsync(ClipItem item)
    {
        EnsureOpen();
        await using var cmd = _connection!.CreateCommand();
        cmd.CommandText = """
INSERT INTO clips
(Id, Kind, Preview, TextContent, HtmlContent, Language, ImagePath, MediaPath, ImageWidth, ImageHeight,
 FilesJson, ContentHash, IsPinned, CreatedAt, PinLabel, PinOrder)
VALUES
($id, $kind, $preview, $text, $html, $lang, $image, $media, $w, $h, $files, $hash, $pin, $ts, $pinLabel, $pinOrder);
""";
        BindItem(cmd, item);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ClipItem>> ClearAsync(bool includePinned, bool deleteMedia = true)
    {
        EnsureOpen();
        // The removed items are read first so the caller gets them back for undo and their files
        // can be deleted. With deleteMedia false, the caller owns the files, for example through
        // DiscardMedia.
        var all = await GetAllAsync().ConfigureAwait(false);
        var removed = all.Where(i => includePinned || !i.IsPinned).ToList();

        await using var cmd = _connection!.CreateCommand();
        cmd.CommandText = includePinned ? "DELETE FROM clips;" : "DELETE FROM clips WHERE IsPinned = 0;";
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        if (deleteMedia)
        {
            foreach (var item in removed) DeleteMedia(item);
        }

        return removed;
    }

    public async Task TrimAsync(int maxHistory)
    {
        EnsureOpen();
        // Zero or negative limits mean no cap rather than clearing everything.
        if (maxHistory < 1) return;
        await using var cmd = _connection!.CreateCommand();
        // OFFSET $keep skips the newest maxHistory unpinned rows and LIMIT -1 takes all the rest,
        // so pinned rows never count toward the cap or get removed. Media files of trimmed rows
        // are not deleted here.
        cmd.CommandText = """
DELETE FROM clips
WHERE Id IN (
    SELECT Id FROM clips
    WHERE IsPinned = 0
    ORDER BY CreatedAt DESC
    LIMIT -1 OFFSET $keep
);
""";
        cmd.Parameters.AddWithValue("$keep", maxHistory);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public string CreateImagePath(Guid id, string extension = ".png")
        => Path.Combine(_mediaDir, $"{id:N}{extension}");

    public string CreateMediaPath(Guid id, string extension)
        => Path.Combine(_mediaDir, $"{id:N}{extension}");

    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
            _connection = null;
        }
    }

    /// <summary>
    /// Every public data method calls this, so the store fails fast until InitializeAsync has run.
    /// </summary>
    private void EnsureOpen()
    {
        if (_connection is null)
            throw new InvalidOperationException("ClipStore has not been initialized.");
    }

    public void DiscardMedia(IEnumerable<ClipItem> items)
    {
        foreach (var item in items) DeleteMedia(item);
    }

    private static void DeleteMedia(ClipItem? item)
    {
        if (item is null) return;
        foreach (var path in new[] { item.ImagePath, item.MediaPath })
        {
            // Failures on locked or missing files are ignored, so the row delete stands even when
            // a file stays on disk.
            if (path is { Length: > 0 } && File.Exists(path))
            {
                try { File.Delete(path); }
                catch { }
            }
        }
    }

    private static ClipItem ReadItem(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString(0)),
        Kind = (ClipKind)reader.GetInt64(1),
        Preview = reader.GetString(2),
        TextContent = reader.IsDBNull(3) ? null : reader.GetString(3),
        HtmlContent = reader.IsDBNull(4) ? null : reader.GetString(4),
        Language = reader.IsDBNull(5) ? null : reader.GetString(5),
        ImagePath = reader.IsDBNull(6) ? null : reader.GetString(6),
        MediaPath = reader.IsDBNull(7) ? null : reader.GetString(7),
        ImageWidth = reader.IsDBNull(8) ? null : (int)reader.GetInt64(8),
        ImageHeight = reader.IsDBNull(9) ? null : (int)reader.GetInt64(9),
        FilesJson = reader.IsDBNull(10) ? null : reader.GetString(10),
        ContentHash = reader.GetString(11),
        IsPinned = reader.GetInt64(12) == 1,
        CreatedAt = DateTimeOffset.Parse(reader.GetString(13)),
        PinLabel = reader.FieldCount > 14 && !reader.IsDBNull(14) ? reader.GetString(14) : null,
        PinOrder = reader.FieldCount > 15 && !reader.IsDBNull(15) ? (int)reader.GetInt64(15) : null,
    };

    private static void BindItem(SqliteCommand cmd, ClipItem item)
    {
        cmd.Parameters.AddWithValue("$id", item.Id.ToString());
        cmd.Parameters.AddWithValue("$kind", (int)item.Kind);
        cmd.Parameters.AddWithValue("$preview", item.Preview);
        cmd.Parameters.AddWithValue("$text", (object?)item.TextContent ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$html", (object?)item.HtmlContent ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lang", (object?)item.Language ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$image", (object?)item.ImagePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$media", (object?)item.MediaPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$w", (object?)item.ImageWidth ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$h", (object?)item.ImageHeight ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$files", (object?)item.FilesJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$hash", item.ContentHash);
        cmd.Parameters.AddWithValue("$pin", item.IsPinned ? 1 : 0);
        cmd.Parameters.AddWithValue("$ts", item.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$pinLabel", (object?)item.PinLabel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pinOrder", (object?)item.PinOrder ?? DBNull.Value);
    }
}

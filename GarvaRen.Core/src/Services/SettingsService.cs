/*
 * Keeps one AppSettings instance in memory and mirrors it to settings.json, creating the folder in
 * the constructor. Until LoadAsync completes, Current holds defaults. LoadAsync writes those
 * defaults when no file exists yet. Every successful SaveAsync, including the unawaited save
 * started by Update, raises Changed.
 */
using System.Text.Json;
using GarvaRen.Core.Models;

namespace GarvaRen.Core.Services;

public sealed class SettingsService : ISettingsService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Single-slot semaphore that serializes writes, so two saves never open the file at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public AppSettings Current { get; private set; } = new();

    public SettingsService(string? dataDirectory = null)
    {
        string dir = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "garvaren");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "settings.json");
    }

    public event EventHandler? Changed;

    public async Task LoadAsync()
    {
        if (!File.Exists(_path))
        {
            // A missing file is created from the defaults already in Current, which also raises
            // Changed.
            await SaveAsync().ConfigureAwait(false);
            return;
        }

        await using FileStream stream = File.OpenRead(_path);
        // Loading does not take the save lock. A JSON null document yields a fresh default
        // instance.
        AppSettings? loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, _jsonOptions).ConfigureAwait(false);
        Current = loaded ?? new AppSettings();
    }

    public async Task SaveAsync()
    {
        await _saveLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await using FileStream stream = File.Create(_path);
            await JsonSerializer.SerializeAsync(stream, Current, _jsonOptions).ConfigureAwait(false);
            // Raised inside the lock after the write. Because of ConfigureAwait(false), handlers
            // may run on a thread-pool thread.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// The save is not awaited, so Update returns before the file is written and save errors go
    /// unobserved; saves run one at a time, so the last one writes the latest settings.
    /// </summary>
    public void Update(Action<AppSettings> mutate)
    {
        mutate(Current);
        _ = SaveAsync();
    }
}

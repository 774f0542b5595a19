/*
 * Tests SettingsService against a settings.json in a new temporary directory for each test. It
 * covers writing defaults on first load, a save/load round trip, Update saving and raising
 * Changed, and handling of a null or malformed file. Dispose removes the directory after every
 * test.
 */
using System.Text.Json;
using GarvaRen.Core.Models;
using GarvaRen.Core.Services;

namespace GarvaRen.Core.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "garvaren-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string FilePath => Path.Combine(_dir, "settings.json");

    [Fact]
    public async Task FirstLoadWritesDefaultsFile()
    {
        var service = new SettingsService(_dir);

        await service.LoadAsync();

        Assert.True(File.Exists(FilePath));
        Assert.Equal(AppSettings.DefaultMaxHistory, service.Current.MaxHistory);
        Assert.Equal(AppSettings.DefaultKeystrokeDelayMs, service.Current.KeystrokeDelayMs);
        Assert.True(service.Current.AutoPaste);
    }

    [Fact]
    public async Task SaveThenLoadGivesSameValues()
    {
        var service = new SettingsService(_dir);
        service.Current.MaxHistory = 42;
        service.Current.CapturePaused = true;
        service.Current.KeystrokeCharDelayMs = 7;
        service.Current.CollapsedGroups = ["today"];
        await service.SaveAsync();

        var reloaded = new SettingsService(_dir);
        await reloaded.LoadAsync();

        // Serializing both objects compares every property without relying on equality in
        // AppSettings.
        Assert.Equal(
            JsonSerializer.Serialize(service.Current),
            JsonSerializer.Serialize(reloaded.Current));
    }

    [Fact]
    public async Task UpdateSavesAndRaisesChanged()
    {
        var service = new SettingsService(_dir);
        var changes = 0;
        var changed = new TaskCompletionSource();
        service.Changed += (_, _) =>
        {
            // Changed may be raised on other threads, so the count uses Interlocked, and the wait
            // completes on the second event.
            if (Interlocked.Increment(ref changes) == 2) changed.TrySetResult();
        };

        // Two updates in quick succession: each save is raised, and the file holds both.
        service.Update(s => s.MaxHistory = 5);
        service.Update(s => s.KeystrokeCharDelayMs = 7);
        // The test times out instead of hanging if fewer than two events arrive.
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Changed is raised before the save closes the file, so the read waits for it.
        var reloaded = new SettingsService(_dir);
        // Allows up to 100 retries 20 ms apart. On the 101st failure the filter no longer matches
        // and the IOException fails the test.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await reloaded.LoadAsync();
                break;
            }
            catch (IOException) when (attempt < 100)
            {
                await Task.Delay(20);
            }
        }

        Assert.Equal(5, reloaded.Current.MaxHistory);
        Assert.Equal(7, reloaded.Current.KeystrokeCharDelayMs);
    }

    [Fact]
    public async Task NullFileGivesDefaultsAndMalformedFileThrows()
    {
        var service = new SettingsService(_dir);
        // A JSON null gives defaults, replacing the in-memory value 1 that is set before loading.
        await File.WriteAllTextAsync(FilePath, "null");
        service.Current.MaxHistory = 1;
        await service.LoadAsync();
        Assert.Equal(AppSettings.DefaultMaxHistory, service.Current.MaxHistory);

        await File.WriteAllTextAsync(FilePath, "{ not json");
        // ThrowsAny also accepts exception types derived from JsonException.
        await Assert.ThrowsAnyAsync<JsonException>(() => service.LoadAsync());
    }
}

/*
 * Runs a WPF application with no window. It loads settings and the clip database, keeps the
 * Windows startup entry in line with settings, then wires two event paths. Clipboard changes seen
 * by the monitor feed the capture service, and the type-paste hotkey, registered on the monitor's
 * window, types the current clipboard text into the window that is in front.
 */
using System.Windows;
using GarvaRen.Core.Services;
using GarvaRen.Core.Storage;

namespace GarvaRen.Clipboard;

/// <summary>
/// Starts GarvaRen with no window: clipboard capture into the history and the type-paste hotkey.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        // OnExplicitShutdown keeps the app running even though it never opens a window.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) =>
        {
            var settings = new SettingsService();
            await settings.LoadAsync();
            var store = new ClipStore();
            await store.InitializeAsync();
            StartupService.SetEnabled(settings.Current.StartWithWindows, Environment.ProcessPath!);

            // Settings are passed as a lambda so each capture reads settings.Current at that
            // moment.
            var capture = new ClipboardCaptureService(store, () => settings.Current);
            var monitor = new ClipboardMonitor();
            monitor.ClipboardUpdated += async (_, _) => await capture.CaptureCurrentAsync();

            var hotkeys = new HotkeyService(monitor.Handle);
            hotkeys.TypePasteHotkeyPressed += async (_, _) => await PasteSimulator.TypeTextAsync(
                System.Windows.Clipboard.GetText(),
                PasteSimulator.CaptureForegroundWindow(),
                settings.Current.KeystrokeDelayMs,
                settings.Current.KeystrokeCharDelayMs);
        };
        app.Run();
    }
}

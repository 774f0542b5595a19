using Microsoft.Win32;

namespace GarvaRen.Core.Services;

/// <summary>Per-user launch at login via HKCU Run registry key.</summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "GarvaRen";

    public static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Only a string value counts as enabled; other value types read as off.
        return key?.GetValue(ValueName) is string;
    }

    public static void SetEnabled(bool enabled, string executablePath)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                                ?? Registry.CurrentUser.CreateSubKey(RunKeyPath)!;

        if (enabled)
        {
            // The path is quoted so a path with spaces launches as one command.
            key.SetValue(ValueName, $"\"{executablePath}\"");
            return;
        }

        // Checked first because DeleteValue throws when the value is missing.
        if (key.GetValue(ValueName) != null)
            key.DeleteValue(ValueName);
    }
}

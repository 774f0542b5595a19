using System.Runtime.InteropServices;
using System.Threading;
using GarvaRen.Clipboard.Native;
using GarvaRen.Core.Services;

namespace GarvaRen.Clipboard;

/// <summary>Sends Ctrl+V to the active window, optionally after restoring focus.</summary>
public static class PasteSimulator
{
    private static readonly int MarshalSize = Marshal.SizeOf<NativeMethods.INPUT>();

    /// <summary>Captured immediately before GarvaRen steals focus for the shelf UI.</summary>
    public static IntPtr CaptureForegroundWindow() => NativeMethods.GetForegroundWindow();

    /// <summary>Brings the remembered window back to foreground so Ctrl+V reaches the host app.</summary>
    public static void RestoreForegroundWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var foreground = NativeMethods.GetForegroundWindow();
        var targetThread = NativeMethods.GetWindowThreadProcessId(hwnd, out _);
        var foregroundThread = NativeMethods.GetWindowThreadProcessId(foreground, out _);
        var currentThread = NativeMethods.GetCurrentThreadId();

        var attachedTarget = false;
        var attachedForeground = false;
        try
        {
            if (foregroundThread != 0 && foregroundThread != currentThread)
            {
                attachedForeground = NativeMethods.AttachThreadInput(currentThread, foregroundThread, true);
            }

            if (targetThread != 0 && targetThread != currentThread && targetThread != foregroundThread)
            {
                attachedTarget = NativeMethods.AttachThreadInput(currentThread, targetThread, true);
            }

            NativeMethods.ShowWindow(hwnd, NativeMethods.SwRestore);
            NativeMethods.BringWindowToTop(hwnd);
            NativeMethods.SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attachedTarget)
            {
                NativeMethods.AttachThreadInput(currentThread, targetThread, false);
            }

            if (attachedForeground)
            {
                NativeMethods.AttachThreadInput(currentThread, foregroundThread, false);
            }
        }
    }

    /// <summary>Restores the target window, then sends Ctrl+V for rich paste from the clipboard.</summary>
    public static async Task PasteAsync(IntPtr targetHwnd, int delayMs = 40)
    {
        if (targetHwnd != IntPtr.Zero)
        {
            RestoreForegroundWindow(targetHwnd);
        }

        if (delayMs > 0)
        {
            await Task.Delay(delayMs).ConfigureAwait(false);
        }

        await WaitForModifiersReleasedAsync().ConfigureAwait(false);

        Send(
        [
            KeyDown((byte)NativeMethods.VK_CONTROL),
            KeyDown((byte)NativeMethods.VK_V),
            KeyUp((byte)NativeMethods.VK_V),
            KeyUp((byte)NativeMethods.VK_CONTROL),
        ]);
    }

    /// <summary>Types text as real keystrokes.</summary>
    public static async Task TypeTextAsync(
        string text,
        IntPtr targetHwnd,
        int initialDelayMs = 0,
        int perCharDelayMs = 0,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (targetHwnd != IntPtr.Zero)
        {
            RestoreForegroundWindow(targetHwnd);
        }

        if (initialDelayMs > 0)
        {
            await Task.Delay(initialDelayMs, cancellationToken).ConfigureAwait(false);
        }

        await WaitForModifiersReleasedAsync(cancellationToken).ConfigureAwait(false);

        if (targetHwnd != IntPtr.Zero)
        {
            RestoreForegroundWindow(targetHwnd);
        }

        var capsLockOn = IsToggled((byte)NativeMethods.VK_CAPITAL);
        try
        {
            ReleaseStuckModifiers();

            foreach (var ch in text)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (ch == '\r')
                {
                    continue;
                }

                if (ch == '\n')
                {
                    SendChord(new KeystrokeChord(false, ch, (byte)NativeMethods.VK_RETURN, false, false, false));
                }
                else if (ch == '\t')
                {
                    SendChord(new KeystrokeChord(false, ch, (byte)NativeMethods.VK_TAB, false, false, false));
                }
                else
                {
                    var vkScan = NativeMethods.VkKeyScanW(ch);
                    var chord = KeystrokePlanner.Plan(ch, vkScan, capsLockOn);
                    if (chord.IsUnicode)
                    {
                        SendUnicode(ch);
                    }
                    else
                    {
                        SendChord(chord);
                    }
                }

                if (perCharDelayMs > 0)
                {
                    await Task.Delay(perCharDelayMs, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            ReleaseStuckModifiers();
        }
    }

    private static async Task WaitForModifiersReleasedAsync(CancellationToken cancellationToken = default)
    {
        const byte vkLShift = 0xA0, vkRShift = 0xA1;
        const byte vkLControl = 0xA2, vkRControl = 0xA3;
        const byte vkLMenu = 0xA4, vkRMenu = 0xA5;

        for (var wait = 0; wait < 100; wait++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var anyDown = IsDown((byte)NativeMethods.VK_CONTROL)
                || IsDown(vkLControl)
                || IsDown(vkRControl)
                || IsDown((byte)NativeMethods.VK_SHIFT)
                || IsDown(vkLShift)
                || IsDown(vkRShift)
                || IsDown((byte)NativeMethods.VK_MENU)
                || IsDown(vkLMenu)
                || IsDown(vkRMenu);

            if (!anyDown)
            {
                return;
            }

            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool IsDown(byte vk) => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;

    private static bool IsToggled(byte vk) => (NativeMethods.GetKeyState(vk) & 0x0001) != 0;

    private static void SendChord(KeystrokeChord chord)
    {
        const byte vkLShift = 0xA0;
        const byte vkLControl = 0xA2;
        const byte vkLMenu = 0xA4;

        var inputs = new List<NativeMethods.INPUT>(capacity: 12);

        AppendModifierUps(inputs);

        if (chord.Control)
        {
            inputs.Add(KeyDown(vkLControl));
        }

        if (chord.Alt)
        {
            inputs.Add(KeyDown(vkLMenu));
        }

        if (chord.Shift)
        {
            inputs.Add(KeyDown(vkLShift));
        }

        inputs.Add(KeyDown(chord.VirtualKey));
        inputs.Add(KeyUp(chord.VirtualKey));

        if (chord.Shift)
        {
            inputs.Add(KeyUp(vkLShift));
        }

        if (chord.Alt)
        {
            inputs.Add(KeyUp(vkLMenu));
        }

        if (chord.Control)
        {
            inputs.Add(KeyUp(vkLControl));
        }

        AppendModifierUps(inputs);

        Send(inputs.ToArray());
    }

    private static void SendUnicode(char ch)
    {
        var inputs = new List<NativeMethods.INPUT>(capacity: 8);

        AppendModifierUps(inputs);

        inputs.Add(UnicodeDown(ch));
        inputs.Add(UnicodeUp(ch));

        AppendModifierUps(inputs);

        Send(inputs.ToArray());
        ReleaseStuckModifiers();
    }

    private static void ReleaseStuckModifiers()
    {
        var inputs = new List<NativeMethods.INPUT>(capacity: 8);
        AppendModifierUps(inputs);
        Send(inputs.ToArray());
    }

    private static void AppendModifierUps(List<NativeMethods.INPUT> inputs)
    {
        inputs.Add(ScanKeyUp(0x2A, false));
        inputs.Add(ScanKeyUp(0x36, false));
        inputs.Add(ScanKeyUp(0x1D, false));
        inputs.Add(ScanKeyUp(0x1D, true));
        inputs.Add(ScanKeyUp(0x38, false));
        inputs.Add(ScanKeyUp(0x38, true));
    }

    private static void Send(NativeMethods.INPUT[] inputs, bool releaseOnShortfall = true)
    {
        var sent = NativeMethods.SendInput((uint)inputs.Length, inputs, MarshalSize);
        if (sent != inputs.Length && releaseOnShortfall)
        {
            var cleanup = new List<NativeMethods.INPUT>(capacity: 8);
            AppendModifierUps(cleanup);
            Send(cleanup.ToArray(), releaseOnShortfall: false);
            _ = Marshal.GetLastWin32Error();
        }
    }

    private static NativeMethods.INPUT KeyDown(byte vk) => new()
    {
        type = NativeMethods.InputKeyboard,
        U = new NativeMethods.InputUnion
        {
            ki = new NativeMethods.KEYBDINPUT { wVk = vk },
        },
    };

    private static NativeMethods.INPUT KeyUp(byte vk) => new()
    {
        type = NativeMethods.InputKeyboard,
        U = new NativeMethods.InputUnion
        {
            ki = new NativeMethods.KEYBDINPUT
            {
                wVk = vk,
                dwFlags = NativeMethods.KeyeventfKeyup,
            },
        },
    };

    private static NativeMethods.INPUT ScanKeyUp(ushort scan, bool extended) => new()
    {
        type = NativeMethods.InputKeyboard,
        U = new NativeMethods.InputUnion
        {
            ki = new NativeMethods.KEYBDINPUT
            {
                wScan = scan,
                dwFlags = NativeMethods.KeyeventfKeyup
                    | NativeMethods.KeyeventfScancode
                    | (extended ? NativeMethods.KeyeventfExtendedkey : 0),
            },
        },
    };

    private static NativeMethods.INPUT UnicodeDown(char ch) => new()
    {
        type = NativeMethods.InputKeyboard,
        U = new NativeMethods.InputUnion
        {
            ki = new NativeMethods.KEYBDINPUT
            {
                wVk = 0,
                wScan = ch,
                dwFlags = NativeMethods.KeyeventfUnicode,
            },
        },
    };

    private static NativeMethods.INPUT UnicodeUp(char ch) => new()
    {
        type = NativeMethods.InputKeyboard,
        U = new NativeMethods.InputUnion
        {
            ki = new NativeMethods.KEYBDINPUT
            {
                wVk = 0,
                wScan = ch,
                dwFlags = NativeMethods.KeyeventfUnicode | NativeMethods.KeyeventfKeyup,
            },
        },
    };
}

/*
 * Declares the Win32 imports and structs the clipboard app calls directly. They cover registering
 * a window for clipboard-change messages and global hotkeys, moving focus to another window,
 * reading key state, and building keyboard events for SendInput. Each member is a raw import or a
 * constant holding the Win32 value. Callers must pass valid window handles and check the returned
 * bool or count themselves.
 */
using System.Runtime.InteropServices;

namespace GarvaRen.Clipboard.Native;

/// <summary>
/// user32 and kernel32 declarations for the clipboard listener, global hotkeys and synthesized input.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Messages sent to the window that was passed to AddClipboardFormatListener and
    /// RegisterHotKey.
    /// </summary>
    public const int WmClipboardUpdate = 0x031D;
    public const int WmHotkey = 0x0312;

    /// <summary>
    /// Modifier flags for RegisterHotKey, combined with bitwise or.
    /// </summary>
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;

    /// <summary>
    /// ShowWindow command that returns a minimized window to its previous size and position.
    /// </summary>
    public const int SwRestore = 9;

    public const int VK_TAB = 0x09;
    public const int VK_RETURN = 0x0D;
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_CAPITAL = 0x14;
    public const int VK_V = 0x56;

    /// <summary>
    /// With this type in INPUT.type, SendInput reads the union as KEYBDINPUT.
    /// </summary>
    public const uint InputKeyboard = 1;
    public const uint KeyeventfExtendedkey = 0x0001;
    public const uint KeyeventfKeyup = 0x0002;
    /// <summary>
    /// With KeyeventfUnicode, wScan holds one UTF-16 code unit and wVk must be zero, so a character
    /// outside the BMP needs one event per surrogate.
    /// </summary>
    public const uint KeyeventfUnicode = 0x0004;
    public const uint KeyeventfScancode = 0x0008;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the cause after a false result.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern bool BringWindowToTop(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Returns the number of events inserted. cbSize must equal Marshal.SizeOf&lt;INPUT&gt;() or no
    /// event is sent.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>
    /// The high bit of the result is set while the key is physically down.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// The low bit of the result is the toggle state, which tells whether Caps Lock is on.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetKeyState(int nVirtKey);

    /// <summary>
    /// The low byte of the result is the virtual key and the high byte is the shift state (1 shift,
    /// 2 control, 4 alt). The result is -1 when the layout has no key for the character.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern short VkKeyScanW(char ch);

    /// <summary>One synthesized input event for SendInput.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>
    /// Holds MOUSEINPUT, the largest member, so INPUT has the size SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)]
        public MOUSEINPUT mi;

        [FieldOffset(0)]
        public KEYBDINPUT ki;
    }

    /// <summary>Mouse event; only present to give the union its full size.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>Keyboard event: a virtual key, or a scan code or UTF-16 unit per dwFlags.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }
}

using System.Windows.Interop;
using GarvaRen.Clipboard.Native;

namespace GarvaRen.Clipboard;

/// <summary>Global hotkeys: Ctrl+Shift+V (shelf); Ctrl+Shift+T type as keystrokes (opt-in).</summary>
public sealed class HotkeyService : IDisposable
{
    public const int ShelfHotkeyId = 1;
    public const int TypePasteHotkeyId = 2;

    private readonly HwndSource _source;
    private readonly bool _ownsSource;
    private bool _disposed;
    private bool _typeHotkeyRegistered;

    public event EventHandler? HotkeyPressed;

    public event EventHandler? TypePasteHotkeyPressed;

    public HotkeyService(IntPtr? existingHwnd = null)
    {
        if (existingHwnd is { } hwnd && hwnd != IntPtr.Zero)
        {
            _source = HwndSource.FromHwnd(hwnd) ?? throw new InvalidOperationException("Unable to wrap existing HWND for hotkeys.");
            _ownsSource = false;
        }
        else
        {
            var parameters = new HwndSourceParameters("GarvaRenHotkey")
            {
                Width = 0,
                Height = 0,
                WindowStyle = unchecked((int)0x80000000u),
            };

            _source = new HwndSource(parameters);
            _ownsSource = true;
        }

        _source.AddHook(WndProc);
        const uint modifiers = NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT;
        const uint noRepeat = 0x4000;
        if (!NativeMethods.RegisterHotKey(_source.Handle, ShelfHotkeyId, modifiers | noRepeat, (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(System.Windows.Input.Key.V)))
        {
            // The error is read first, since releasing the hook and window can overwrite it.
            var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            Dispose();
            throw new InvalidOperationException(
                $"RegisterHotKey (Ctrl+Shift+V) failed: {error}.");
        }

        _typeHotkeyRegistered = NativeMethods.RegisterHotKey(
            _source.Handle,
            TypePasteHotkeyId,
            modifiers | noRepeat,
            (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(System.Windows.Input.Key.T));
    }

    public bool IsTypePasteHotkeyRegistered => _typeHotkeyRegistered;

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WmHotkey)
        {
            var id = (int)wParam;
            if (id == ShelfHotkeyId)
            {
                HotkeyPressed?.Invoke(this, EventArgs.Empty);
                handled = true;
            }
            else if (id == TypePasteHotkeyId)
            {
                TypePasteHotkeyPressed?.Invoke(this, EventArgs.Empty);
                handled = true;
            }
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        NativeMethods.UnregisterHotKey(_source.Handle, ShelfHotkeyId);
        if (_typeHotkeyRegistered)
        {
            NativeMethods.UnregisterHotKey(_source.Handle, TypePasteHotkeyId);
        }

        _source.RemoveHook(WndProc);
        if (_ownsSource)
        {
            _source.Dispose();
        }
    }
}

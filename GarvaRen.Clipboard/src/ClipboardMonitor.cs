using System.Windows.Interop;
using GarvaRen.Clipboard.Native;

namespace GarvaRen.Clipboard;

/// <summary>Raises when the Windows clipboard changes (Win+V, OS copy, app copy).</summary>
public sealed class ClipboardMonitor : IDisposable
{
    private readonly HwndSource _source;
    private bool _disposed;

    public event EventHandler? ClipboardUpdated;

    public ClipboardMonitor()
    {
        var parameters = new HwndSourceParameters("GarvaRenClipboardMonitor")
        {
            Width = 0,
            Height = 0,
            PositionX = 0,
            PositionY = 0,
            WindowStyle = unchecked((int)0x80000000u),
        };

        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);
        if (!NativeMethods.AddClipboardFormatListener(_source.Handle))
        {
            throw new InvalidOperationException(
                $"AddClipboardFormatListener failed: {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}");
        }
    }

    public IntPtr Handle => _source.Handle;

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WmClipboardUpdate)
        {
            ClipboardUpdated?.Invoke(this, EventArgs.Empty);
            handled = true;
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
        NativeMethods.RemoveClipboardFormatListener(_source.Handle);
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}

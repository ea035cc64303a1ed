/*
 * Creates a hidden message-only window, registers a global Ctrl+Shift hotkey with id 1 on it, and
 * queues the show action on the window's dispatcher whenever the hotkey fires. Dispose unregisters
 * the hotkey and destroys the window.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using QuaviZo.Windows;

namespace QuaviZo.Desktop;

internal sealed class StaffHotkey : IDisposable
{
    private const uint ModifierControl = 0x0002;
    private const uint ModifierShift = 0x0004;
    private const uint ModifierNoRepeat = 0x4000;
    private readonly HwndSource source;

    public StaffHotkey(Action show)
    {
        // A zero-size window with style 0 is invisible and serves only as a target for hotkey
        // messages.
        source = new HwndSource(new HwndSourceParameters("QuaviZo hotkey")
        {
            WindowStyle = 0,
            Width = 0,
            Height = 0
        });
        // Show is queued with BeginInvoke so the hook returns at once; every other message is left
        // unhandled.
        source.AddHook((_, message, id, _, ref handled) =>
        {
            if (message == 0x0312 && id == 1)
            {
                handled = true;
                source.Dispatcher.BeginInvoke(show);
            }

            return 0;
        });
        // With the no-repeat flag, holding the keys down fires the hotkey once.
        if (!WindowsNative.RegisterHotKey(
                source.Handle,
                1,
                ModifierControl | ModifierShift | ModifierNoRepeat,
                0x7B))
        {
            // The error code is read before Dispose can change the last Win32 error.
            var error = Marshal.GetLastWin32Error();
            source.Dispose();
            throw new Win32Exception(error);
        }
    }

    public void Dispose()
    {
        // The hotkey is unregistered before disposal because that needs the window handle.
        WindowsNative.UnregisterHotKey(source.Handle, 1);
        source.Dispose();
    }
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using QuaviZo.Core;

namespace QuaviZo.Windows;

/// <summary>Monitors, window placement in device pixels and the hotkey calls of user32.</summary>
internal static class WindowsNative
{
    private static readonly nint TopMost = -1;
    private const uint NoActivate = 0x0010;
    private const uint NoOwnerZOrder = 0x0200;

    /// <summary>The connected monitors with their bounds in device pixels.</summary>
    public static NoticeMonitor[] GetMonitors() =>
    [
        .. System.Windows.Forms.Screen.AllScreens.Select(screen => new NoticeMonitor(
            screen.DeviceName, screen.Primary, screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height)),
    ];

    /// <summary>Places the window exactly over the monitor, above other windows, without activating it.</summary>
    public static void CoverMonitor(Window window, NoticeMonitor monitor)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        SetWindowPos(handle, TopMost, monitor.Left, monitor.Top, monitor.Width, monitor.Height, NoActivate | NoOwnerZOrder);
    }

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
}

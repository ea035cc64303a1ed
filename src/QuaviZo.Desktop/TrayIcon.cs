using QuaviZo.Core;

namespace QuaviZo.Desktop;

/// <summary>Notification-area icon; a click opens the staff panel.</summary>
internal sealed class TrayIcon : IDisposable
{
    // The notification area shows at most 127 characters of a tooltip.
    private const int MaximumText = 127;
    private readonly System.Windows.Forms.NotifyIcon icon;

    public TrayIcon(Action show)
    {
        icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = BuildConfiguration.Current.ApplicationName,
            Visible = true
        };
        icon.Click += (_, _) => show();
    }

    public void Update(string text) => icon.Text = text.Length > MaximumText ? text[..MaximumText] : text;

    public void Dispose()
    {
        icon.Visible = false;
        icon.Dispose();
    }
}

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaviZo.Core;
using QuaviZo.Windows;

namespace QuaviZo.Desktop;

/// <summary>
/// The booking-ending notice. A guest dismisses the real notice by closing it; the sample that the
/// position editor shows is dragged instead and reports where it was dropped.
/// </summary>
internal sealed class WarningWindow : Window
{
    private readonly TextBlock heading = new() { Style = Brand.StyleOf("Heading") };
    private readonly TextBlock remainingText = new() { FontSize = 40, FontWeight = FontWeights.Bold };
    private readonly TextBlock bookingText = new() { Style = Brand.StyleOf("Muted") };
    private NoticePosition position = NoticePosition.Default;

    public event Action<NoticePosition>? Moved;

    public WarningWindow(bool sample)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        Width = 340;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = Brand.BrushOf("Bg10");
        Foreground = Brand.BrushOf("Text00");
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(heading);
        panel.Children.Add(remainingText);
        panel.Children.Add(bookingText);
        var content = new Grid();
        content.Children.Add(panel);
        if (sample)
        {
            Cursor = Cursors.SizeAll;
            MouseLeftButtonDown += (_, _) =>
            {
                // DragMove returns when the mouse button is released, so the drag has ended here.
                DragMove();
                var (left, top, width, height) = DeviceBounds();
                Moved?.Invoke(NoticePosition.At(WindowsNative.GetMonitors(), left, top, width, height));
            };
        }
        else
        {
            var close = new Button { Content = "✕", Style = Brand.StyleOf("GhostButton"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            close.Click += (_, _) => Close();
            content.Children.Add(close);
        }
        Content = content;
        SizeChanged += (_, _) => Place();
    }

    public NoticePosition Position
    {
        get => position;
        set { position = value; Place(); }
    }

    public void Update(TimeSpan? remaining, Uri? bookingUrl, string language)
    {
        heading.Text = UiText.Screen("BookingEnding", language);
        remainingText.Text = remaining is { } left
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", (int)left.TotalMinutes, left.Seconds)
            : "";
        bookingText.Text = bookingUrl is null ? "" : UiText.Screen("ExtendBooking", language) + " " + bookingUrl.AbsoluteUri;
        bookingText.Visibility = bookingUrl is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Place()
    {
        // Monitors and positions are in device pixels, the window's Left and Top in device
        // independent units; before the window is shown there is nothing to place.
        if (PresentationSource.FromVisual(this)?.CompositionTarget is not { } target) return;
        var scale = target.TransformToDevice;
        var (_, _, width, height) = DeviceBounds();
        var (x, y) = position.Place(WindowsNative.GetMonitors(), width, height);
        Left = x / scale.M11;
        Top = y / scale.M22;
    }

    private (int Left, int Top, int Width, int Height) DeviceBounds()
    {
        var scale = PresentationSource.FromVisual(this)!.CompositionTarget.TransformToDevice;
        return ((int)Math.Round(Left * scale.M11), (int)Math.Round(Top * scale.M22),
            (int)Math.Round(ActualWidth * scale.M11), (int)Math.Round(ActualHeight * scale.M22));
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuaviZo.Desktop;

/// <summary>Theme resources by key. No art ships: the icon and the mark are blank placeholders.</summary>
internal static class Brand
{
    public static ImageSource Icon { get; } = Blank(16);

    public static Brush BrushOf(string key) => (Brush)Application.Current.FindResource(key);

    public static Style StyleOf(string key) => (Style)Application.Current.FindResource(key);

    public static FrameworkElement Mark(double size) => new Image { Source = Blank((int)size), Width = size, Height = size };

    private static BitmapSource Blank(int size)
    {
        var image = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, new byte[size * size * 4], size * 4);
        image.Freeze();
        return image;
    }
}

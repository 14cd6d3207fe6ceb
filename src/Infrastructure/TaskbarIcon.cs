using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Iptv.Infrastructure;

/// <summary>Gives a window the program's icon in the title bar and the taskbar. A plain
/// placeholder: a dark blue rounded square drawn at start.</summary>
public static class TaskbarIcon
{
    private static ImageSource? _icon;

    public static void Apply(Window window)
    {
        window.Icon = _icon ??= Draw();
    }

    private static ImageSource Draw()
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x2B, 0x3A, 0x55)), null, new Rect(0, 0, 32, 32), 6, 6);
        var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}

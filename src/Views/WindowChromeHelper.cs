using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace TorroVio.Views;

public static class WindowChromeHelper
{
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);

    public static void ApplyRoundedWindowRegion(Window window, int radius)
    {
        ApplyRegion(window, radius);
        window.SizeChanged += (_, _) => ApplyRegion(window, radius);
    }

    public static void DragMoveOnLeftButton(Window window, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            window.DragMove();
    }

    private static void ApplyRegion(Window window, int radius)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
            return;

        var scale = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice ?? System.Windows.Media.Matrix.Identity;
        var width = (int)Math.Ceiling(window.ActualWidth * scale.M11);
        var height = (int)Math.Ceiling(window.ActualHeight * scale.M22);
        if (width <= 0 || height <= 0)
            return;

        var diameter = (int)Math.Ceiling(radius * 2 * scale.M11);
        SetWindowRgn(hwnd, CreateRoundRectRgn(0, 0, width + 1, height + 1, diameter, diameter), true);
    }
}

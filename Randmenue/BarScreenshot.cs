using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Randmenue;

/// <summary>Takes a bar's picture for the clipboard or a PNG file, and spots a running screenshot tool.</summary>
static class BarScreenshot
{
    // Process names of the Windows snipping tool and of the screen clip overlay (Win + Shift + S).
    static readonly string[] CaptureTools = ["SnippingTool", "ScreenClippingHost", "ScreenSketch"];

    /// <summary>Renders the element at the screen's DPI into a frozen bitmap.</summary>
    internal static BitmapSource Capture(FrameworkElement element)
    {
        var dpi = VisualTreeHelper.GetDpi(element);
        double width = element.ActualWidth, height = element.ActualHeight;
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(width * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Ceiling(height * dpi.DpiScaleY)), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // Rendering the element itself would shift it by its offset in the window. Painted through
        // a brush of its own bounds, it lands at the bitmap's origin.
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawRectangle(new VisualBrush(element) { Viewbox = new Rect(0, 0, width, height), ViewboxUnits = BrushMappingMode.Absolute },
                null, new Rect(0, 0, width, height));
        bitmap.Render(visual);
        // Frozen, the bitmap can go to the clipboard or to another thread.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Writes the image as a PNG file, replacing an existing file.</summary>
    internal static void Save(BitmapSource image, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new FileStream(path, FileMode.Create);
        encoder.Save(stream);
    }

    /// <summary>True while the foreground window belongs to Windows' snipping or screen clip tool.</summary>
    internal static bool CaptureToolIsActive()
    {
        Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out uint processId);
        // 0 means no foreground window.
        if (processId == 0) return false;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return CaptureTools.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase);
        }
        // The process may end between the two calls: GetProcessById then throws
        // ArgumentException, ProcessName InvalidOperationException.
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { return false; }
    }
}

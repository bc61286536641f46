using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Randmenue;

internal static partial class SelfTests
{
    /// <summary>The report lines, written by Report.</summary>
    private static readonly List<string> results = [];

    /// <summary>
    /// Walks the visual tree in order and also the logical tree, so content that has not been shown
    /// yet, such as a collapsed band's entries, is found as well.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var seen = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (!seen.Add(node)) continue;
            yield return node;
            var children = new List<DependencyObject>();
            if (node is Visual)
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) children.Add(VisualTreeHelper.GetChild(node, i));
            children.AddRange(LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>());
            // Pushed in reverse, so the first child is visited first and bands come in display
            // order.
            for (var i = children.Count - 1; i >= 0; i--) pending.Push(children[i]);
        }
    }

    private static Button? FindButton(DependencyObject root, string name) =>
        Descendants(root).OfType<Button>().FirstOrDefault(button => AutomationProperties.GetName(button) == name);

    private static FolderBand? FindBand(DependencyObject root) => FindBands(root).FirstOrDefault(band => band.SectionKey == BarSettings.PrimarySection);

    private static IEnumerable<FolderBand> FindBands(DependencyObject root) => Descendants(root).OfType<FolderBand>();

    private static IEnumerable<TextBlock> FindTextBlocks(DependencyObject root) => Descendants(root).OfType<TextBlock>();

    private static IEnumerable<ScrollViewer> FindScrollViewers(DependencyObject root) => Descendants(root).OfType<ScrollViewer>();

    private static DriveDashboard? FindDashboard(DependencyObject root) => Descendants(root).OfType<DriveDashboard>().FirstOrDefault();

    /// <summary>
    /// Checks on the dispatcher until the condition holds or five seconds pass; the Check after
    /// each call reports a timeout.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!condition() && DateTime.UtcNow < until) await Task.Delay(50);
    }

    private static void SaveVisual(FrameworkElement element, string path) => BarScreenshot.Save(BarScreenshot.Capture(element), path);

    private static bool SameIconPixels(ImageSource? a, ImageSource? b)
    {
        if (a is not BitmapSource first || b is not BitmapSource second
            || first.PixelWidth != second.PixelWidth || first.PixelHeight != second.PixelHeight) return false;
        return Pixels(first).SequenceEqual(Pixels(second));

        // Both sides are converted to one format first, so equal pixels compare equal whatever
        // format the shell returned.
        static byte[] Pixels(BitmapSource source)
        {
            var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
            converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
            return pixels;
        }
    }
}

/*
 * Adds multi-selection to a grid of path buttons: plain, Ctrl and Shift clicks, rubber-band
 * dragging on empty space, and the Escape, Ctrl+A, Ctrl+C and Ctrl+V keys. Each button's Tag holds
 * its path, and the selection is a case-insensitive set of those paths. Paint copies the selection
 * to every button through the IsSelected attached property. The mouse handlers are preview
 * handlers on the surface, so they run before the buttons see the events. A drag captures the
 * mouse, and End releases it and hides the rectangle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Randmenue;

sealed class FolderSelection
{
    readonly Grid surface;
    readonly IReadOnlyList<Button> buttons;
    /// <summary>
    /// Not hit-testable, so the drawn rectangle never intercepts clicks meant for the surface or
    /// the buttons.
    /// </summary>
    readonly Canvas overlay = new() { IsHitTestVisible = false };
    readonly Rectangle rectangle = new() { StrokeThickness = 1, Visibility = Visibility.Hidden };
    readonly HashSet<string> selected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshot of the selection taken when a drag starts. Every drag step rebuilds the selection
    /// from it, so shrinking the rectangle deselects entries again.
    /// </summary>
    HashSet<string> initial = new(StringComparer.OrdinalIgnoreCase);

    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.RegisterAttached(
        "IsSelected", typeof(bool), typeof(FolderSelection), new FrameworkPropertyMetadata(false));
    public static bool GetIsSelected(DependencyObject item) => (bool)item.GetValue(IsSelectedProperty);
    public static void SetIsSelected(DependencyObject item, bool value) => item.SetValue(IsSelectedProperty, value);
    Point start;
    bool pressed;
    bool drawing;
    /// <summary>
    /// Index in buttons of the last plain or Ctrl click. While it is -1, Shift behaves like a plain
    /// click.
    /// </summary>
    int anchor = -1;

    /// <summary>
    /// Returned in button order, not in selection order. Selected paths that have no matching
    /// button are left out.
    /// </summary>
    internal IReadOnlyList<string> Paths => [.. buttons.Where(b => selected.Contains((string)b.Tag)).Select(b => (string)b.Tag)];
    internal event Action<string>? PasteRequested;

    internal FolderSelection(Grid surface, IReadOnlyList<Button> buttons)
    {
        this.surface = surface;
        this.buttons = buttons;
        // A transparent background makes empty grid areas hit-testable, so drags can start there.
        surface.Background = Brushes.Transparent;
        surface.Focusable = true;
        rectangle.Stroke = (Brush)surface.FindResource("Accent");
        rectangle.Fill = new SolidColorBrush(Color.FromArgb(45, 100, 170, 255));
        overlay.Children.Add(rectangle);
        surface.Children.Add(overlay);
        surface.PreviewMouseLeftButtonDown += (_, e) =>
        {
            var button = HitEntry(e.OriginalSource as DependencyObject);
            var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            if (button is not null)
            {
                // A plain click on an entry that is already selected keeps the whole selection
                // instead of reducing it to that entry.
                if (control || shift || !selected.Contains((string)button.Tag)) SelectClick(button, control, shift);
                // Only modified clicks are marked handled; a plain click still reaches the button.
                if (control || shift)
                {
                    surface.Focus();
                    e.Handled = true;
                }
                return;
            }
            surface.Focus();
            start = Clamp(e.GetPosition(surface));
            // Ctrl+drag adds to the existing selection, while a plain drag starts from an empty
            // one.
            if (!control) selected.Clear();
            initial = new(selected, StringComparer.OrdinalIgnoreCase);
            Paint();
            pressed = true;
            drawing = false;
            surface.CaptureMouse();
            e.Handled = true;
        };
        surface.PreviewMouseMove += (_, e) =>
        {
            if (!pressed || e.LeftButton != MouseButtonState.Pressed) return;
            var p = Clamp(e.GetPosition(surface));
            // Nothing is drawn until the pointer passes the system drag threshold, so a click on
            // empty space only clears the selection.
            if (!drawing && Math.Abs(p.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            drawing = true;
            // The Rect constructor normalises any drag direction. For example, dragging from
            // (50,40) to (10,90) gives X 10, Y 40, width 40 and height 50.
            var bounds = new Rect(start, p);
            Canvas.SetLeft(rectangle, bounds.X);
            Canvas.SetTop(rectangle, bounds.Y);
            rectangle.Width = bounds.Width;
            rectangle.Height = bounds.Height;
            rectangle.Visibility = Visibility.Visible;
            SelectRectangle(bounds, initial);
            e.Handled = true;
        };
        surface.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!pressed) return;
            End();
            e.Handled = true;
        };
        // Also resets state when capture is lost without a button release.
        surface.LostMouseCapture += (_, _) => End();
        surface.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                selected.Clear();
                Paint();
                End();
                e.Handled = true;
            }
            // The remaining shortcuts require Ctrl alone, so Ctrl+Shift+A does nothing.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            if (e.Key == Key.A)
            {
                SelectAll();
                e.Handled = true;
            }
            if (e.Key == Key.C && Paths.Count > 0)
            {
                FileCopy.ToClipboard(Paths);
                e.Handled = true;
            }
            if (e.Key == Key.V)
            {
                // The target is the entry the key event came from, or else the single selected
                // path; otherwise null is passed.
                PasteRequested?.Invoke((HitEntry(e.OriginalSource as DependencyObject)?.Tag as string) ?? (Paths.Count == 1 ? Paths[0] : null)!);
                e.Handled = true;
            }
        };
    }

    Button? HitEntry(DependencyObject? node)
    {
        // Walks up toward the surface, using the visual tree for visuals and the logical tree for
        // anything else. It returns the first button that belongs to this list.
        for (; node is not null && node != surface; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            if (node is Button button && buttons.Contains(button)) return button;
        return null;
    }

    Point Clamp(Point p) => new(Math.Clamp(p.X, 0, surface.ActualWidth), Math.Clamp(p.Y, 0, surface.ActualHeight));

    void End()
    {
        pressed = drawing = false;
        rectangle.Visibility = Visibility.Hidden;
        if (surface.IsMouseCaptured) surface.ReleaseMouseCapture();
    }

    internal void SelectClick(Button button, bool control, bool shift)
    {
        var index = buttons.ToList().IndexOf(button);
        // Shift extends from the anchor without moving it. With anchor 2, a Shift click on 5
        // selects 2 to 5, and a later Shift click on 0 selects 0 to 2.
        if (shift && anchor >= 0)
        {
            if (!control) selected.Clear();
            for (var i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++) selected.Add((string)buttons[i].Tag);
        }
        else
        {
            var path = (string)button.Tag;
            if (!control) selected.Clear();
            // Ctrl toggles: if Remove succeeds the path is dropped, otherwise it is added. A plain
            // click always ends with just this path selected.
            if (!control || !selected.Remove(path)) selected.Add(path);
            anchor = index;
        }
        Paint();
    }

    internal void SelectRectangle(Rect bounds, IEnumerable<string>? keep = null)
    {
        selected.Clear();
        if (keep is not null) selected.UnionWith(keep);
        // Hidden or non-hit-testable buttons are never swept up by the rectangle.
        foreach (var button in buttons.Where(b => b.IsVisible && b.IsHitTestVisible))
        {
            var item = EntryBounds(button);
            if (bounds.IntersectsWith(item)) selected.Add((string)button.Tag);
        }
        Paint();
    }

    /// <summary>
    /// Gives the button's bounds in surface coordinates, the same space as the drag rectangle.
    /// </summary>
    internal Rect EntryBounds(Button button) => new(button.TranslatePoint(new Point(), surface), button.RenderSize);

    internal void SelectAll()
    {
        selected.UnionWith(buttons.Select(b => (string)b.Tag));
        Paint();
    }

    /// <summary>
    /// Acting on a selected entry applies to the whole selection; acting on an unselected one
    /// applies to that entry alone.
    /// </summary>
    internal IReadOnlyList<string> CopyPaths(string path) =>
        selected.Contains(path) ? Paths : [path];

    /// <summary>
    /// Replaces the selection but leaves the Shift anchor where it was.
    /// </summary>
    internal void Restore(IEnumerable<string> paths)
    {
        selected.Clear();
        selected.UnionWith(paths);
        Paint();
    }

    void Paint()
    {
        foreach (var button in buttons) SetIsSelected(button, selected.Contains((string)button.Tag));
    }
}

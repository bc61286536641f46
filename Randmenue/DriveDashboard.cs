/*
 * Shows one clickable card per drive in a grid of equal cells, refreshes the cards once a second
 * and in a short burst after device notifications, and lets the user reorder the cards by
 * dragging. RefreshNow runs Capture on a worker task, then RenderDrives sorts the snapshots by the
 * saved root order and rebuilds every card. Starting a drag sets draggedRoot, which defers
 * refreshes; a drop queues MoveDrive, which rewrites the saved order, re-renders and calls the
 * save callback. EntryColumns lays the cards out, and EntryDragGesture turns a press-and-move past
 * the system drag distance into a drag while swallowing the click.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using Drawing = System.Drawing;

namespace Randmenue;

internal sealed partial class DriveDashboard : UserControl
{
    /// <summary>
    /// Panel whose children are cleared and rebuilt on every render, so no card survives a refresh.
    /// </summary>
    private readonly EntryColumns cards;
    private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Drives the short burst of refreshes after a device notification, counted down through
    /// pendingDeviceChecks.
    /// </summary>
    private readonly DispatcherTimer deviceTimer = new DispatcherTimer();
    private int pendingDeviceChecks;
    /// <summary>
    /// Set when a refresh is requested while one is running or a drag is in progress, and replayed
    /// once that ends.
    /// </summary>
    private bool refreshPending;
    private bool active;
    private bool refreshing;
    /// <summary>
    /// Last rendered snapshots in display order; drop slots and overflow lookups index into this
    /// list.
    /// </summary>
    private IReadOnlyList<DriveSnapshot> drives = Array.Empty<DriveSnapshot>();
    /// <summary>
    /// Scale relative to the default size of 13; a fontSize of 16 gives about 1.23.
    /// </summary>
    private readonly double textScale;
    private readonly string skinId;

    internal bool IsDragging => draggedRoot != null;
    internal int DisplayedDriveCount { get; private set; }
    internal int ColumnCount => cards.ColumnCount;
    internal IReadOnlyList<DriveSnapshot> Snapshot => drives;
    internal event Action? Updated;
    private static readonly ConcurrentDictionary<string, NetworkDriveProbe> networkDrives = new(StringComparer.OrdinalIgnoreCase);

    public DriveDashboard(int fontSize = 13, List<string>? order = null, Action? saveOrder = null, string skinId = "classic")
    {
        // Skin resources are applied first, because the resource lookups made while building cards
        // depend on them.
        SkinCatalog.Apply(Resources, skinId);
        this.skinId = SkinCatalog.Get(skinId).Id;
        driveOrder = order ?? new List<string>();
        this.saveOrder = saveOrder ?? (() => { });
        // At fontSize 13 the minimum column width is 180; at fontSize 10 it would be 138.5, so the
        // 150 floor applies.
        textScale = fontSize / 13d;
        cards = new EntryColumns
        {
            MinimumColumnWidth = Math.Max(150, 180 * textScale),
            MaximumColumns = 6,
            Margin = new Thickness(3, 3, 3, 1)
        };
        var layout = new StackPanel();
        layout.Children.Add(cards);
        Content = layout;
        Loaded += (_, _) => { active = true; timer.Start(); RefreshNow(); };
        // Clearing active makes an in-flight refresh discard its result when its await returns.
        Unloaded += (_, _) => { active = false; timer.Stop(); deviceTimer.Stop(); };
        timer.Tick += (_, _) => RefreshNow();
        // With pendingDeviceChecks set to 4 the ticks fall at 150, 950, 1750 and 2550 ms, and the
        // timer stops after the fourth refresh.
        deviceTimer.Tick += (_, _) =>
        {
            if (--pendingDeviceChecks <= 0) deviceTimer.Stop();
            else deviceTimer.Interval = TimeSpan.FromMilliseconds(800);
            RefreshNow();
        };
        AllowDrop = true;
        DragOver += (_, e) => { if (IsDriveDrag(e)) { e.Effects = DragDropEffects.Move; e.Handled = true; } };
        // A drop on the panel outside any card moves the dragged drive to the end, slot
        // drives.Count.
        Drop += (_, e) => { if (IsDriveDrag(e)) { QueueMove(draggedRoot!, drives.Count); e.Effects = DragDropEffects.Move; e.Handled = true; } };
        DragLeave += (_, _) => ClearDropMarker();
    }

    internal void DeviceChanged()
    {
        // Windows raises device notifications before drive queries are stable.
        pendingDeviceChecks = 4;
        deviceTimer.Stop();
        deviceTimer.Interval = TimeSpan.FromMilliseconds(150);
        deviceTimer.Start();
    }

    internal async void RefreshNow()
    {
        if (!active) return;
        // Concurrent or mid-drag requests are merged into a single deferred refresh instead of
        // overlapping.
        if (refreshing || IsDragging) { refreshPending = true; return; }
        refreshPending = false;
        refreshing = true;
        try
        {
            // The placeholder appears only while no cards exist, so existing cards stay visible
            // during later refreshes.
            if (cards.Children.Count == 0) cards.Children.Add(Text("Laufwerke werden gelesen …", 12, "Muted"));
            // IOException or UnauthorizedAccessException thrown inside Capture reaches the catch
            // below through the await.
            var freshDrives = await Task.Run(Capture);
            if (!active) return;
            // A drag that began during the await keeps the current cards, including the drag
            // source, in place.
            if (IsDragging) { refreshPending = true; return; }
            RenderDrives(freshDrives);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            cards.Children.Clear();
            cards.Children.Add(Text("Laufwerke gerade nicht verfügbar", 12, "Muted"));
        }
        finally
        {
            refreshing = false;
            // Posting the deferred refresh, rather than calling it here, lets this call unwind
            // first.
            if (refreshPending && active && !IsDragging) Dispatcher.BeginInvoke(RefreshNow);
        }
    }

    internal void RenderDrives(IReadOnlyList<DriveSnapshot> snapshots)
    {
        // Maps each saved root to its first index, case-insensitively; later duplicates are
        // ignored.
        var positions = driveOrder.Select((root, index) => (root, index))
            .GroupBy(p => p.root, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().index, StringComparer.OrdinalIgnoreCase);
        // Roots missing from the saved order get int.MaxValue, and OrderBy is stable, so they
        // follow in capture order. With a saved order of D:\, C:\ and snapshots C, E, D, the
        // result is D, C, E.
        snapshots = snapshots
            .OrderBy(d => positions.TryGetValue(d.Root, out var index) ? index : int.MaxValue)
            .ToArray();
        cards.Children.Clear();
        foreach (var drive in snapshots)
        {
            cards.Children.Add(DriveCard(drive));
        }
        DisplayedDriveCount = snapshots.Count;
        drives = snapshots;
        // Raised only after drives and DisplayedDriveCount hold the new values.
        Updated?.Invoke();
    }

    /// <summary>
    /// insertionSlot is the gap before which the drive lands, from 0 to Count. Moving C to slot 2
    /// in C, D, E gives 2 - 1 = 1, so the result is D, C, E. A slot equal to the old index or one
    /// past it moves nothing and returns false.
    /// </summary>
    internal bool MoveDrive(string root, int insertionSlot)
    {
        var roots = drives.Select(d => d.Root).ToList();
        var oldIndex = roots.FindIndex(p => string.Equals(p, root, StringComparison.OrdinalIgnoreCase));
        if (oldIndex < 0) return false;
        var newIndex = Math.Clamp(insertionSlot, 0, roots.Count);
        if (newIndex > oldIndex) newIndex--;
        if (oldIndex == newIndex) return false;
        roots.RemoveAt(oldIndex);
        roots.Insert(newIndex, root);
        // Unknown drives joined after the snapshot must keep their existing
        // saved ordering behavior, so only rewrite known drive positions.
        var known = roots.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Saved roots come first and unsaved current roots are appended. The positions held by
        // current roots are then refilled in the new order, so saved roots that are absent now
        // keep their places. A saved order of X, C, D with new roots D, C becomes X, D, C.
        var merged = driveOrder.Concat(roots).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var replacement = 0;
        for (var i = 0; i < merged.Count; i++)
            if (known.Contains(merged[i])) merged[i] = roots[replacement++];
        // The list is changed in place, and it is the same list passed to the constructor as
        // order, so the caller sees the new order before saveOrder runs.
        driveOrder.Clear();
        driveOrder.AddRange(merged);
        RenderDrives(drives);
        saveOrder();
        return true;
    }

    private bool IsDriveDrag(DragEventArgs e)
        => draggedRoot != null && e.Data.GetData(DriveDragFormat) is string token && token == dragToken;
    private void ClearDropMarker()
    {
        if (dropMarker != null) dropMarker.BorderBrush = Brushes.Transparent;
        dropMarker = null;
    }
    private void QueueMove(string root, int slot)
    {
        // Posting the move to the dispatcher keeps RenderDrives from clearing the cards, including
        // the drag source, inside a drop handler.
        Dispatcher.BeginInvoke(() => { ClearDropMarker(); MoveDrive(root, slot); });
    }
    private void BeginDriveDrag(FrameworkElement source, string root)
    {
        draggedRoot = root;
        // DoDragDrop returns only when the drag ends; the finally then clears the drag state and
        // runs any refresh deferred during the drag.
        try { DragDrop.DoDragDrop(source, new DataObject(DriveDragFormat, dragToken), DragDropEffects.Move); }
        finally { draggedRoot = null; ClearDropMarker(); if (refreshPending) RefreshNow(); }
    }
    private EntryDragGesture EnableReorder(Button button, string root)
    {
        var gesture = new EntryDragGesture(button, () => BeginDriveDrag(button, root));
        button.AllowDrop = true;
        button.PreviewDragOver += (_, e) =>
        {
            if (!IsDriveDrag(e)) return;
            e.Handled = true;
            e.Effects = DragDropEffects.Move;
            ClearDropMarker();
            // Highlights only the card under the pointer, removing the accent border from the
            // previously marked card.
            dropMarker = (Border)button.Content;
            dropMarker.BorderBrush = (Brush)FindResource("Accent");
        };
        button.PreviewDrop += (_, e) =>
        {
            if (!IsDriveDrag(e)) return;
            e.Handled = true;
            e.Effects = DragDropEffects.Move;
            // The slot starts at the target card's index. It is bumped by one when the pointer is
            // in the card's right half with several columns, or in its lower half with one column.
            // With three columns, a drop on the right half of card 1 gives slot 2.
            var slot = drives.ToList().FindIndex(d => string.Equals(d.Root, root, StringComparison.OrdinalIgnoreCase));
            var position = e.GetPosition(button);
            if (ColumnCount > 1 ? position.X >= button.ActualWidth / 2 : position.Y >= button.ActualHeight / 2) slot++;
            QueueMove(draggedRoot!, slot);
        };
        return gesture;
    }

    /// <summary>
    /// The size is scaled by textScale, and color names a brush resource.
    /// </summary>
    private TextBlock Text(string value, double size, string color, FontWeight? weight = null) => new TextBlock
    {
        Text = value,
        FontSize = size * textScale,
        Foreground = (Brush)FindResource(color),
        FontWeight = weight ?? FontWeights.Normal,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly Action saveOrder;
    private List<string> driveOrder;
    private const string DriveDragFormat = "Randmenue.DriveOrder";
    /// <summary>
    /// A fresh token per instance, so drag data from another dashboard never matches.
    /// </summary>
    private readonly string dragToken = Guid.NewGuid().ToString("N");
    private string? draggedRoot;
    private Border? dropMarker;

    private Button DriveCard(DriveSnapshot drive)
    {
        var fraction = drive.UsedFraction;
        // Usage of 90 % or more gets the red tone, 75 % or more the amber tone, and anything lower
        // the skin's Accent color.
        var color = fraction >= .9 ? Color.FromRgb(255, 135, 142)
                    : fraction >= .75 ? Color.FromRgb(255, 203, 119)
                    : ((SolidColorBrush)FindResource("Accent")).Color;

        var card = new StackPanel { Margin = new Thickness(6, 2, 6, 2) };
        var title = new DockPanel();
        var percent = Text(drive.Ready ? fraction.ToString("P0") : "—", 10, "Muted");
        percent.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(percent, Dock.Right);
        title.Children.Add(percent);
        // The trailing backslash is trimmed before the label is appended, so root C:\ with label
        // System shows as "C:  System".
        var name = Text(drive.Root.TrimEnd('\\') + (string.IsNullOrWhiteSpace(drive.Label) ? "" : "  " + drive.Label), 11, "Ink", FontWeights.SemiBold);
        title.Children.Add(name);
        card.Children.Add(title);

        var bar = new Grid { Height = 4, Margin = new Thickness(0, 2, 0, 2) };
        var fill = new Grid();
        // Star widths split the track in proportion; a fraction of 0.3 gives 0.3* and 0.7*, and
        // the fill border sits in the first column.
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
        fill.Children.Add(new Border
        {
            Background = new LinearGradientBrush(fraction >= .75 ? Color.FromRgb(246, 167, 94) : ((SolidColorBrush)FindResource("Accent")).Color, color, 0),
            CornerRadius = new CornerRadius(4),
            Visibility = fraction > 0 ? Visibility.Visible : Visibility.Hidden
        });
        bar.Children.Add(new Border { Background = (Brush)FindResource("DriveTrack"), CornerRadius = new CornerRadius(3), Child = fill });
        // Ten dividers drawn over the bar, one per 10 %, excluded from hit testing so clicks reach
        // the button.
        var segments = new UniformGrid { Columns = 10, IsHitTestVisible = false };
        for (var i = 0; i < 10; i++)
            segments.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(45, 17, 24, 32)), BorderThickness = new Thickness(0, 0, 1, 0) });
        bar.Children.Add(segments);
        card.Children.Add(bar);

        var statistics = Text(drive.Ready ? FormatBytes(drive.Free) + " frei / " + FormatBytes(drive.Total) : drive.UnavailableText, 10, "Muted");
        card.Children.Add(statistics);

        var button = new Button
        {
            Tag = drive.Root,
            Content = new SkinFrame
            {
                SkinId = skinId,
                FrameSize = 3,
                Child = card,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent,
                Background = (Brush)FindResource("DriveFace")
            },
            Padding = new Thickness(0),
            Margin = new Thickness(2, 0, 2, 2),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Opacity = drive.Ready ? 1 : .6,
            ToolTip = drive.Root + (drive.Ready
                ? "\n" + FormatBytes(drive.Free) + " frei von " + FormatBytes(drive.Total) + "\n" + FormatBytes(drive.Total - drive.Free) + " belegt · " + fraction.ToString("P0") + "\nKlicken: im Explorer öffnen · Ziehen: Reihenfolge ändern"
                : " · " + drive.UnavailableText + " · Ziehen: Reihenfolge ändern")
        };
        AutomationProperties.SetName(button, drive.Root + (drive.Ready ? " · " + FormatBytes(drive.Free) + " frei von " + FormatBytes(drive.Total) : " · " + drive.UnavailableText));
        var gesture = EnableReorder(button, drive.Root);
        // Opens the drive only when the press did not become a drag and the drive is ready.
        button.Click += (_, _) => { if (!gesture.SuppressClick && drive.Ready) ShellItems.Open(drive.Root); };
        return button;
    }
    internal IReadOnlyList<DriveSnapshot> GetOverflowDrives(FrameworkElement viewport)
    {
        // Cards are matched to snapshots through the root stored in Tag; the result keeps the
        // order of drives.
        var hidden = cards.Children.OfType<Button>().Where(b => !FolderBand.IsFullyVisible(b, viewport)).Select(b => (string)b.Tag).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return drives.Where(d => hidden.Contains(d.Root)).ToArray();
    }

    internal void UpdateOverflow(FrameworkElement viewport)
    {
        foreach (var button in cards.Children.OfType<Button>())
        {
            var fully = FolderBand.IsFullyVisible(button, viewport);
            // Hidden keeps each card's layout slot, so partly visible cards disappear without
            // moving the others, and they also stop taking input and focus.
            button.Visibility = fully ? Visibility.Visible : Visibility.Hidden;
            button.IsHitTestVisible = fully;
            button.Focusable = fully;
        }
    }

    internal static string FormatBytes(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        int unit = 0;
        // Divides by 1024 until the value is below 1024 or PB is reached. 1,610,612,736 bytes
        // gives 1.5 and "1.5 GB"; a value of 100 or more is shown without decimals.
        while (bytes >= 1024 && unit < units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }
        return bytes.ToString(bytes >= 100 ? "N0" : "N1") + " " + units[unit];
    }

}

/// <summary>
/// Places children in equal cells in row-major order. The column count comes from the width, and
/// every row is as tall as the tallest child.
/// </summary>
internal sealed class EntryColumns : Panel
{
    public double MinimumColumnWidth { get; init; } = 190;
    public int MaximumColumns { get; init; } = 2;
    internal int ColumnCount { get; private set; } = 1;

    private int Columns(double width)
    {
        if (!double.IsFinite(width)) return 1;
        // Floors width divided by the minimum width and clamps the result to between 1 and
        // MaximumColumns; 400 / 180 gives 2.
        return Math.Clamp((int)(width / Math.Max(1, MinimumColumnWidth)), 1, Math.Max(1, MaximumColumns));
    }

    protected override Size MeasureOverride(Size available)
    {
        var columns = Columns(available.Width);
        // An unbounded width measures everything in one column of MinimumColumnWidth.
        var columnWidth = double.IsFinite(available.Width) ? available.Width : MinimumColumnWidth;
        var rowHeight = 0.0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(columnWidth / columns, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
        }
        // The height is the number of rows times the tallest child; five children in two columns
        // at 40 each give 3 × 40 = 120.
        return new Size(columnWidth, Math.Ceiling((double)InternalChildren.Count / columns) * rowHeight);
    }

    protected override Size ArrangeOverride(Size size)
    {
        // ColumnCount is recomputed from the final width, and the drop logic reads it to choose
        // between horizontal and vertical halves.
        ColumnCount = Columns(size.Width);
        var columnWidth = size.Width / ColumnCount;
        var rowHeight = 0.0;
        foreach (UIElement child in InternalChildren) rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            InternalChildren[i].Arrange(new Rect((i % ColumnCount) * columnWidth, (i / ColumnCount) * rowHeight, columnWidth, rowHeight));
        }
        return size;
    }
}

/// <summary>
/// Tracks a left press on an element and starts a drag once the pointer moves past the system drag
/// distance. SuppressClick marks that press so the click it would produce is ignored.
/// </summary>
internal sealed class EntryDragGesture
{
    private bool pressed;
    private Point down;
    public bool SuppressClick { get; private set; }
    internal Point Down => down;

    public EntryDragGesture(FrameworkElement element, Action begin)
    {
        element.PreviewMouseLeftButtonDown += (_, e) => { pressed = true; SuppressClick = false; down = e.GetPosition(element); };
        // A mouse-up that ends a press turned into a drag is marked handled.
        element.PreviewMouseLeftButtonUp += (_, e) => { pressed = false; if (SuppressClick) e.Handled = true; };
        element.PreviewMouseMove += (_, e) =>
        {
            if (!pressed || e.LeftButton != MouseButtonState.Pressed) return;
            var delta = e.GetPosition(element) - down;
            // While both axes stay under the system thresholds, the press remains a click
            // candidate.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pressed = false;
            SuppressClick = true;
            element.ReleaseMouseCapture();
            e.Handled = true;
            // The reset is posted at Input priority after begin returns, so the click from the
            // same press still sees SuppressClick as true.
            try { begin(); }
            finally { element.Dispatcher.BeginInvoke(() => SuppressClick = false, DispatcherPriority.Input); }
        };
    }
}

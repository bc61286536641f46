/*
 * Builds one collapsible, resizable band that shows a folder's entries, or a supplied content
 * element, under a heading button and beside an overflow "»" button. The constructor reads the
 * items and creates one button per path. It places them in a panel chosen from the display options
 * and wraps that panel in a clipped viewport. Size changes go through SetExtent, which clamps and
 * stores the extent, reports it through the changed callback, sizes the viewport or chrome in
 * UpdateSize, and asks the parent to re-measure. Each size change queues one overflow pass at
 * Loaded priority; it hides entries that are not fully visible and collects their paths for the
 * menu. Resize grips first offer each drag to a BandPanel parent and change the band's own extent
 * only when that parent does not take it.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace Randmenue;

sealed class FolderBand : UserControl
{
    readonly bool vertical;
    readonly Action<double, double> changed;
    readonly Action save;
    private readonly Border viewport;
    readonly Button title;
    private readonly Grid header;
    private readonly System.Windows.Controls.Primitives.Thumb headingResizeGrip;
    readonly string label;
    /// <summary>
    /// extent is the current content length, and zero means collapsed. previousExtent holds the
    /// last nonzero length, which the heading click restores when it expands the band.
    /// </summary>
    double extent, previousExtent;
    readonly Border chrome;
    FrameworkElement? measuredContent;
    /// <summary>
    /// When true, PreferredHeight shrinks a vertical band to the measured content height, still
    /// capped by extent.
    /// </summary>
    bool autoFit;
    readonly Action<bool>? fitChanged;
    /// <summary>
    /// Length assigned by the parent. In a vertical band it caps the viewport at this value minus
    /// MinimumLength; in a horizontal band it replaces extent as the chrome width.
    /// </summary>
    double? availableLength;
    /// <summary>
    /// Width used to measure content in PreferredHeight; SetAvailableLength only overwrites it with
    /// finite positive values, so the last good width survives.
    /// </summary>
    double measureCross;
    readonly List<Button> entryButtons = [];
    readonly List<string> overflowPaths = [];
    readonly Button overflow;
    /// <summary>
    /// Keeps at most one overflow refresh pending on the dispatcher.
    /// </summary>
    bool overflowQueued;
    /// <summary>
    /// Recomputes visibility first and returns a copy, so callers see the current layout and cannot
    /// change the internal list.
    /// </summary>
    internal IReadOnlyList<string> OverflowPaths { get { RefreshOverflow(); return overflowPaths.ToArray(); } }
    internal IReadOnlyList<DriveSnapshot> OverflowDrives => measuredContent is DriveDashboard dashboard ? dashboard.GetOverflowDrives(viewport) : [];
    internal DriveDashboard? Dashboard => measuredContent as DriveDashboard;
    internal NetworkDashboard? Network => measuredContent as NetworkDashboard;
    /// <summary>
    /// Vertical example: with skinPadding 0 and fontSize 13, HeaderHeight is max(28, 27.5) = 28, so
    /// the minimum is 28 + 14 = 42.
    /// </summary>
    internal double MinimumLength => !vertical ? 189 : HeaderHeight + 14 + skinPadding * 2;
    /// <summary>
    /// Horizontal: extent 300 gives 300 - 189 = 111; a collapsed band gives 0.
    /// </summary>
    internal double PreferredContentLength => !vertical ? (extent > 0 ? Math.Max(0, extent - MinimumLength) : 0) : PreferredHeight();
    readonly bool entryFlowHorizontal;

    internal double VisibleExtent => vertical ? viewport.Height : chrome.Width;
    readonly double skinPadding;
    internal double HeaderHeight { get; }
    internal string SectionKey { get; set; } = "";
    internal string? HeadingIconId { get; }
    internal event Action<FolderBand>? ReorderRequested;
    /// <summary>
    /// Heading press state; suppressClick is set once a press turns into a drag, so the Click that
    /// follows the release does not toggle the band.
    /// </summary>
    Point headingDown;
    bool headingPressed;
    bool suppressClick;
    internal double Extent => extent;
    /// <summary>
    /// Reads the Visibility that the last RefreshOverflow set.
    /// </summary>
    internal int VisibleEntryCount => entryButtons.Count(button => button.Visibility == Visibility.Visible);
    internal void RefreshForCapture() { UpdateLayout(); RefreshOverflow(); }
    /// <summary>
    /// iconSize 24 gives max(88, 46) = 88; iconSize 80 gives 102.
    /// </summary>
    internal static double LabelTileWidth(int iconSize) => Math.Max(88, iconSize + 22);
    /// <summary>
    /// iconSize 24 with fontSize 13 gives ceil(24 + 18 + 33.8) = 76.
    /// </summary>
    internal static double LabelTileHeight(int iconSize, int fontSize) => Math.Ceiling(iconSize + 18 + fontSize * 2.6);
    internal System.Windows.Controls.Primitives.Thumb ResizeGrip { get; }
    internal FolderSelection Selection { get; }
    internal DesktopPanel? Desktop => measuredContent as DesktopPanel;
    internal event Action<string>? PasteRequested;
    internal event Action<FrameworkElement>? ContentMenuRequested;
    public FolderBand(string folder, bool vertical, bool showLabels, double extent, double expandedExtent, Action<double, double> changed, Action save, Func<string, Button> createEntry, Action<string, FrameworkElement> openMenu, Action<FrameworkElement> options, Action<DragEventArgs, string> drop, FrameworkElement? customContent = null, string? headingOverride = null, int iconSize = 24, int fontSize = 13, bool autoFit = true, Action<bool>? fitChanged = null, Func<string, IReadOnlyList<string>>? readItems = null, string skinId = "classic", string? headingIcon = null, bool labelsBelow = false, IDictionary<string, DesktopPosition>? desktopPositions = null)
    {
        // skinPadding must be set before the chrome and MinimumLength use it.
        SkinCatalog.Apply(Resources, skinId); skinPadding = 0;
        this.vertical = vertical; this.changed = changed; this.save = save; this.autoFit = autoFit; this.fitChanged = fitChanged;
        // `|` binds tighter than `?:`, so the test is (!showLabels | labelsBelow). Icon-only and
        // labels-below wrap panels flow horizontally in a vertical band, while labeled lists flow
        // along the band's own axis. EntryInsertion uses this to choose between left/right and
        // top/bottom insertion.
        entryFlowHorizontal = !showLabels | labelsBelow ? vertical : !vertical;
        this.extent = BarSettings.ClampExtent(extent);
        // An expanded length that clamps to zero falls back to 220. A nonzero current extent then
        // takes priority as the length to restore.
        previousExtent = BarSettings.ClampExtent(expandedExtent); if (previousExtent == 0) previousExtent = 220;
        if (this.extent > 0) previousExtent = this.extent;
        // Takes the last path segment after trimming a trailing separator, so "C:\Data\Tools\"
        // gives "Tools"; an empty result falls back to the full folder string below.
        label = headingOverride ?? Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
        HeadingIconId = CategoryIcons.Normalize(headingIcon);
        if (string.IsNullOrEmpty(label)) label = folder;
        AutomationProperties.SetName(this, $"Ordnerbereich {label}");
        AllowDrop = true;
        // Only drops that inner content left unhandled reach the folder drop callback.
        Drop += (_, e) => { if (!e.Handled) drop(e, folder); };
        Margin = new Thickness(0, 0, vertical ? 0 : 3, vertical ? 3 : 0);
        HorizontalContentAlignment = HorizontalAlignment.Stretch; VerticalContentAlignment = VerticalAlignment.Stretch;
        var root = new Grid();
        // The first row or column holds the chrome; the auto-sized second one holds ResizeGrip.
        if (vertical) { root.RowDefinitions.Add(new()); root.RowDefinitions.Add(new() { Height = GridLength.Auto }); }
        else { root.ColumnDefinitions.Add(new()); root.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); }
        chrome = new SkinFrame { SkinId = skinId, Decorate = true, FrameSize = 4, Padding = new(skinPadding), Background = (Brush)FindResource("Surface"), BorderBrush = (Brush)FindResource("Line"), BorderThickness = new(1), CornerRadius = new(6) };
        HeaderHeight = Math.Max(28, fontSize * 1.5 + 8);
        var box = new Grid(); box.RowDefinitions.Add(new() { Height = new(HeaderHeight) }); box.RowDefinitions.Add(new()); header = new Grid { Margin = new(2) };
        // Columns are the heading grip, the title and the overflow button, in that order.
        header.ColumnDefinitions.Add(new() { Width = new(28) }); header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) }); header.ColumnDefinitions.Add(new() { Width = new(28) });
        headingResizeGrip = MakeGrip(true);
        headingResizeGrip.HorizontalAlignment = HorizontalAlignment.Center;
        header.Children.Add(headingResizeGrip);
        overflow = new() { Content = "»", FontSize = 16, Padding = new(6, 0, 6, 0), ToolTip = "Ordnerinhalt als Menü anzeigen" };
        AutomationProperties.SetName(overflow, $"{label} · Inhalt als Menü");
        // Refreshes before opening, so the menu callback sees the current set of hidden entries.
        overflow.Click += (_, _) => { RefreshOverflow(); openMenu(folder, overflow); };
        Grid.SetColumn(overflow, 2); header.Children.Add(overflow);
        var text = new TextBlock { Text = label, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("Ink"), FontWeight = FontWeights.SemiBold, FontSize = fontSize, FontFamily = (FontFamily)FindResource("HeadingFont") };
        var headingContent = new DockPanel { HorizontalAlignment = HorizontalAlignment.Center };
        if (HeadingIconId is not null)
        {
            var icon = CategoryIcons.Create(HeadingIconId, (Brush)FindResource("Ink"), Math.Min(24, fontSize + 5));
            icon.Margin = new(0, 0, 4, 0); icon.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(icon, Dock.Left);
            headingContent.Children.Add(icon);
        }
        // The DockPanel itself is centered, so text is left-aligned only when an icon sits beside
        // it.
        text.TextAlignment = HeadingIconId is null ? TextAlignment.Center : TextAlignment.Left;
        headingContent.Children.Add(text);
        title = new() { Content = headingContent, Padding = new(3, 4, 3, 4), ToolTip = "Überschrift ziehen: Reihenfolge ändern. Klicken: ein-/ausklappen. Rechtsklick: Darstellung wählen.", HorizontalContentAlignment = HorizontalAlignment.Stretch, Cursor = Cursors.SizeAll };
        AutomationProperties.SetName(title, $"{label} · Bereich auf-/zuklappen");
        // Toggles between 0 and previousExtent and saves; a click that ends a heading drag is
        // ignored.
        title.Click += (_, _) => { if (suppressClick) return; SetExtent(this.extent > 0 ? 0 : previousExtent); save(); };
        title.PreviewMouseLeftButtonDown += (_, e) => { headingDown = e.GetPosition(this); headingPressed = true; suppressClick = false; };
        title.PreviewMouseLeftButtonUp += (_, _) => headingPressed = false;
        title.PreviewMouseMove += (_, e) =>
        {
            if (!headingPressed || e.LeftButton != MouseButtonState.Pressed) return;
            var delta = e.GetPosition(this) - headingDown;
            // The press becomes a drag only after it moves past the system drag distance on either
            // axis.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            headingPressed = false;
            suppressClick = true;
            // Releasing capture keeps the button from staying pressed while the reorder runs.
            title.ReleaseMouseCapture();
            e.Handled = true;
            ReorderRequested?.Invoke(this);
        };
        Grid.SetColumn(title, 1); header.Children.Add(title);
        // A right-click anywhere in the header opens options and is marked handled.
        header.MouseRightButtonUp += (_, e) => { options(this); e.Handled = true; };
        box.Children.Add(new Border { Child = header, Background = (Brush)FindResource("Raised"), BorderBrush = (Brush)FindResource("Line"), BorderThickness = new(0, 0, 0, 1), CornerRadius = new(5, 5, 0, 0) });
        viewport = new Border { ClipToBounds = true, Margin = new(3, 0, 3, 3) };
        // desktopPositions selects a DesktopPanel. Otherwise labelsBelow selects label tiles,
        // showLabels selects EntryColumns for vertical or a horizontal StackPanel, and the
        // icon-only case uses square cells of at least 32, e.g. iconSize 24 gives 38.
        Panel entries = desktopPositions is null ? labelsBelow ? new WrapPanel { Orientation = vertical ? Orientation.Horizontal : Orientation.Vertical, ItemWidth = LabelTileWidth(iconSize), ItemHeight = LabelTileHeight(iconSize, fontSize) } : showLabels ? vertical ? new EntryColumns { MinimumColumnWidth = iconSize + Math.Max(140, fontSize * 10) + 30 } : new StackPanel { Orientation = Orientation.Horizontal } : new WrapPanel { Orientation = vertical ? Orientation.Horizontal : Orientation.Vertical, ItemWidth = Math.Max(32, iconSize + 14), ItemHeight = Math.Max(32, iconSize + 14) } : new DesktopPanel(desktopPositions, vertical, LabelTileWidth(iconSize), LabelTileHeight(iconSize, fontSize));
        try
        {
            // Custom content reads no items; readItems, when supplied, replaces ShellItems.Read.
            var items = customContent is not null ? [] : readItems?.Invoke(folder) ?? ShellItems.Read(folder);
            // Tag carries the path that RefreshOverflow collects. The list order gives the slot
            // indices that EntryInsertion returns.
            foreach (var path in items) { var button = createEntry(path); button.Tag = path; entryButtons.Add(button); entries.Children.Add(button); }
            if (items.Count == 0)
                entries.Children.Add(new TextBlock { Text = "Dieser Ordner ist leer", Foreground = (Brush)FindResource("Muted"), Margin = new(10, 12, 10, 12), TextWrapping = TextWrapping.Wrap });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            entries.Children.Add(new TextBlock { Text = "Ordner nicht erreichbar · F5 zum Aktualisieren", Foreground = (Brush)FindResource("Muted"), Margin = new(10), TextWrapping = TextWrapping.Wrap, ToolTip = error.Message });
        }
        measuredContent = customContent ?? entries;
        var content = new Grid { ClipToBounds = true };
        content.Children.Add(new OverflowPresenter { Child = measuredContent, Vertical = vertical });
        viewport.Child = content;
        if (customContent is null)
        {
            Selection = new FolderSelection(content, entryButtons);
            Selection.PasteRequested += path => PasteRequested?.Invoke(path);
            content.MouseRightButtonUp += (_, e) => { if (!e.Handled) { ContentMenuRequested?.Invoke(this); e.Handled = true; } };
        }
        // Sizing is repeated once loaded, because QueueOverflow does nothing before IsLoaded.
        Loaded += (_, _) => { UpdateSize(); QueueOverflow(); };
        // Width changes recompute the size; every size change re-checks overflow.
        SizeChanged += (_, e) => { if (e.WidthChanged) UpdateSize(); QueueOverflow(); };
        viewport.SizeChanged += (_, _) => QueueOverflow();
        // PreferredHeight depends on the content's measured height, so content growth must resize
        // the band and re-measure the parent.
        measuredContent.SizeChanged += (_, _) => { UpdateSize(); (Parent as UIElement)?.InvalidateMeasure(); QueueOverflow(); };
        if (customContent is DriveDashboard drives) drives.Updated += QueueOverflow;
        if (customContent is NetworkDashboard network) network.Updated += QueueOverflow;
        Grid.SetRow(viewport, 1); box.Children.Add(viewport); chrome.Child = box; root.Children.Add(chrome);
        ResizeGrip = MakeGrip(false);
        // The grip goes in the auto-sized row for vertical bands and the auto-sized column for
        // horizontal ones.
        if (vertical) Grid.SetRow(ResizeGrip, 1); else Grid.SetColumn(ResizeGrip, 1);
        root.Children.Add(ResizeGrip);
        Content = root; UpdateSize();
    }
    /// <summary>
    /// The header grip is a 14-wide element inside the heading. The edge grip is 6 thick along the
    /// band's resize axis.
    /// </summary>
    System.Windows.Controls.Primitives.Thumb MakeGrip(bool header)
    {
        var grip = new System.Windows.Controls.Primitives.Thumb { Cursor = vertical ? Cursors.SizeNS : Cursors.SizeWE, ToolTip = vertical ? "Nach unten ziehen: Ordnerinhalt als Symbole mit Text anzeigen" : "Nach rechts ziehen: Ordnerinhalt als Symbole mit Text anzeigen", Focusable = true };
        AutomationProperties.SetName(grip, label + (header ? " · Ordnerbereich aufziehen" : " · Bereichsgröße ziehen"));
        if (header) { grip.Width = 14; grip.Margin = new(0, 0, 3, 0); }
        else if (vertical) grip.Height = 6; else grip.Width = 6;
        // The transparent outer Border gives the whole grip a hit area; only the small inner bar
        // is drawn.
        var factory = new System.Windows.FrameworkElementFactory(typeof(Border)); factory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var bar = new System.Windows.FrameworkElementFactory(typeof(Border)); bar.SetValue(Border.BackgroundProperty, FindResource("GripFill"));
        bar.SetValue(Border.CornerRadiusProperty, new CornerRadius(2)); bar.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center); bar.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // Bar sizes are 3×14 for the header grip, 32×3 for a vertical edge and 3×32 for a
        // horizontal edge.
        bar.SetValue(WidthProperty, header ? 3.0 : vertical ? 32 : 3); bar.SetValue(HeightProperty, header ? 14.0 : vertical ? 3 : 32); factory.AppendChild(bar);
        grip.Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb)) { VisualTree = factory };
        grip.DragStarted += (_, _) => BeginResize();
        grip.DragDelta += (_, e) => { ResizeBy(vertical ? e.VerticalChange : e.HorizontalChange); e.Handled = true; };
        // Tells the BandPanel parent whether the drag was cancelled, then saves in both cases.
        grip.DragCompleted += (_, e) => { (Parent as BandPanel)?.EndResize(this, e.Canceled); save(); };
        grip.PreviewKeyDown += (_, e) => {
            // Right/Down grow by 24 and Left/Up shrink by 24; other keys give 0.
            double delta = e.Key is Key.Right or Key.Down ? 24
                : e.Key is Key.Left or Key.Up ? -24 : 0;
            if (e.Key == Key.Escape && grip.IsDragging) { grip.CancelDrag(); e.Handled = true; return; }
            // A single keystroke runs the full begin, resize, end and save sequence.
            if (delta == 0) return; BeginResize(); ResizeBy(delta); (Parent as BandPanel)?.EndResize(this, false); save(); e.Handled = true; };
        return grip;
    }
    /// <summary>
    /// If a BandPanel parent accepts the resize, it owns the change. Otherwise auto-fit is turned
    /// off, and an expanded vertical band first snaps extent to its visible height so the drag
    /// starts from what is shown. For example, extent 400 shown at 150 starts at 150.
    /// </summary>
    void BeginResize() { if ((Parent as BandPanel)?.BeginResize(this) == true) return; double visible = VisibleExtent; autoFit = false; fitChanged?.Invoke(false); if (vertical && extent > 0 && double.IsFinite(visible)) SetExtent(visible); }
    void ResizeBy(double delta) { if ((Parent as BandPanel)?.ResizeBy(this, delta) == true) return; SetExtent(extent + delta); }
    internal (double Extent, double Expanded, bool AutoFit) CaptureSize() => (extent, previousExtent, autoFit);
    /// <summary>
    /// Assigns the captured values directly without clamping, then re-reports and re-sizes.
    /// </summary>
    internal void RestoreSize((double Extent, double Expanded, bool AutoFit) state)
    {
        extent = state.Extent; previousExtent = state.Expanded; autoFit = state.AutoFit; fitChanged?.Invoke(autoFit);
        changed(extent, previousExtent); UpdateSize(); InvalidateMeasure();
    }
    internal void SetResizeExtent(double value) { autoFit = false; fitChanged?.Invoke(false); SetExtent(value); }
    /// <summary>
    /// Same as SetResizeExtent, but also saves.
    /// </summary>
    internal void ExpandTo(double value) { autoFit = false; fitChanged?.Invoke(false); SetExtent(value); save(); }
    internal void FitContent()
    {
        autoFit = true; fitChanged?.Invoke(true);
        // Measures at the current width minus 8 with unlimited height, the same margin that
        // PreferredHeight subtracts.
        measuredContent?.Measure(new Size(Math.Max(1, ActualWidth - 8), double.PositiveInfinity));
        // The extent becomes the content height, at least 24, or 220 when there is no content.
        SetExtent(Math.Max(24, measuredContent?.DesiredSize.Height ?? 220));
        save();
    }
    internal void SetExtent(double value)
    {
        // Collapsing to zero keeps previousExtent, so the next expand returns to the last open
        // length.
        extent = BarSettings.ClampExtent(value); if (extent > 0) previousExtent = extent;
        changed(extent, previousExtent); UpdateSize(); (Parent as UIElement)?.InvalidateMeasure();
    }
    internal void SetAvailableLength(double? length, double cross) { availableLength = length; if (double.IsFinite(cross) && cross > 0) measureCross = cross; UpdateSize(); }
    double PreferredHeight()
    {
        // A collapsed band wants no length. With auto-fit off, the stored extent is used as is.
        if (extent <= 0) return 0;
        if (!autoFit || measuredContent is null) return extent;
        measuredContent.Measure(new Size(Math.Max(1, measureCross - 8), double.PositiveInfinity));
        // Extent 300 with content measuring 120 gives 120; content of 500 gives 300.
        return Math.Min(extent, measuredContent.DesiredSize.Height);
    }
    void UpdateSize()
    {
        viewport.Visibility = extent > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Example: desired 300, availableLength 200 and MinimumLength 42 give 158. Width NaN lets
        // the width follow layout.
        if (vertical) { double desired = PreferredHeight(); if (availableLength.HasValue) desired = Math.Min(desired, Math.Max(0, availableLength.Value - MinimumLength)); viewport.Height = desired; Width = double.NaN; }
        else { chrome.Width = Math.Max(180, (availableLength ?? (extent > 0 ? Math.Max(189, extent) : 189)) - 9); viewport.Height = double.NaN; }
        QueueOverflow();
    }
    void QueueOverflow()
    {
        if (overflowQueued || !IsLoaded) return;
        overflowQueued = true;
        // Loaded priority runs after the layout pass, so the entry positions read in
        // RefreshOverflow are current.
        Dispatcher.BeginInvoke(() => { overflowQueued = false; RefreshOverflow(); }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    void RefreshOverflow()
    {
        overflowPaths.Clear();
        foreach (var button in entryButtons)
        {
            bool visible = IsFullyVisible(button, viewport);
            // Hidden keeps each entry's layout slot so visible entries do not shift. Hidden
            // entries also stop taking clicks and focus.
            button.Visibility = visible ? Visibility.Visible : Visibility.Hidden; button.IsHitTestVisible = visible; button.Focusable = visible;
            if (!visible && button.Tag is string path) overflowPaths.Add(path);
        }
        int hidden = overflowPaths.Count;
        // Dashboards report their own overflow, and that count replaces the entry count for the
        // tooltip and color.
        if (measuredContent is DriveDashboard drives) { drives.UpdateOverflow(viewport); hidden = OverflowDrives.Count; }
        if (measuredContent is NetworkDashboard network) { network.UpdateOverflow(viewport); hidden = network.Overflow(viewport).Count; }
        overflow.ToolTip = hidden > 0 ? hidden + " weitere Einträge anzeigen" : "Ordnerinhalt als Menü anzeigen";
        overflow.Foreground = (Brush)FindResource(hidden > 0 ? "Accent" : "Ink");
    }
    internal static bool IsFullyVisible(FrameworkElement entry, FrameworkElement viewport)
    {
        // A hidden, empty-sized or unloaded viewport counts every entry as not visible.
        if (!viewport.IsVisible || viewport.ActualWidth <= 0 || viewport.ActualHeight <= 0 || !entry.IsLoaded) return false;
        var point = entry.TranslatePoint(new(), viewport);
        // The half-pixel tolerance keeps rounding from hiding entries that touch an edge.
        return point.X >= -.5 && point.Y >= -.5 && point.X + entry.ActualWidth <= viewport.ActualWidth + .5 && point.Y + entry.ActualHeight <= viewport.ActualHeight + .5;
    }
    /// <summary>
    /// The point is in this band's coordinates.
    /// </summary>
    internal bool IsOverOverflow(Point point) => new Rect(overflow.TranslatePoint(new(), this), new Size(overflow.ActualWidth, overflow.ActualHeight)).Contains(point);
    /// <summary>
    /// Raising Click reuses the same refresh-then-menu handler.
    /// </summary>
    internal void ShowOverflow() => overflow.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    internal void InstallBarHeader(DockPanel controls)
    {
        // The new layout has an extra 24 column, then the grip, the title, a 56 column and the
        // overflow button.
        header.ColumnDefinitions.Clear();
        foreach (var width in new double[] { 24, 28 }) header.ColumnDefinitions.Add(new() { Width = new(width) });
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = new(56) });
        header.ColumnDefinitions.Add(new() { Width = new(28) });
        Grid.SetColumn(headingResizeGrip, 1);
        Grid.SetColumn(title, 2);
        Grid.SetColumn(overflow, 4);
        // Controls span all five columns, and the right margin of 28 leaves the overflow column
        // uncovered.
        Grid.SetColumnSpan(controls, 5);
        controls.Margin = new(0, 0, 28, 0);
        header.Children.Add(controls);
    }

    internal Point? DesktopPoint(Point point)
    {
        // Returns the point in viewport coordinates, or null when it falls outside the viewport.
        var local = TranslatePoint(point, viewport);
        return new Rect(0, 0, viewport.ActualWidth, viewport.ActualHeight).Contains(local) ? local : null;
    }

    internal Size DesktopViewport => new(viewport.ActualWidth, viewport.ActualHeight);
    /// <summary>
    /// Returns an insertion slot in entryButtons plus an indicator rectangle in band coordinates,
    /// or null when the point lies outside the viewport or no entry is visible.
    /// </summary>
    internal (int Slot, Rect Bounds)? EntryInsertion(Point point)
    {
        // Refreshing first makes only fully visible entries drop targets.
        RefreshOverflow();
        var local = TranslatePoint(point, viewport);
        if (!new Rect(0, 0, viewport.ActualWidth, viewport.ActualHeight).Contains(local)) return null;
        // Hidden entries are skipped, but each kept entry retains its original list index.
        var entries = entryButtons
            .Select((button, index) => (Button: button, Index: index))
            .Where(x => x.Button.Visibility == Visibility.Visible)
            .Select(x => (x.Index, Bounds: new Rect(x.Button.TranslatePoint(new(), viewport), new Size(x.Button.ActualWidth, x.Button.ActualHeight))))
            .ToArray();
        if (entries.Length == 0) return null;
        // The distance is zero for any rectangle that contains the point.
        var nearest = entries.OrderBy(x => DistanceSquared(x.Bounds, local)).First();
        // A two-column EntryColumns lays entries side by side, so left/right halves decide the
        // insertion.
        bool horizontalFlow = entryFlowHorizontal || measuredContent is EntryColumns { ColumnCount: 2 };
        bool insertAfter = horizontalFlow
            ? local.X >= nearest.Bounds.Left + nearest.Bounds.Width / 2
            : local.Y >= nearest.Bounds.Top + nearest.Bounds.Height / 2;
        // `&&` binds before `||`. Past the last entry along the band axis, the point appends after
        // the last entry; before the first entry, it inserts before the first.
        if (vertical && local.Y > entries.Max(x => x.Bounds.Bottom) || !vertical && local.X > entries.Max(x => x.Bounds.Right))
        { nearest = entries[^1]; insertAfter = true; }
        if (vertical && local.Y < entries.Min(x => x.Bounds.Top) || !vertical && local.X < entries.Min(x => x.Bounds.Left))
        { nearest = entries[0]; insertAfter = false; }
        // Horizontal flow draws a 3-wide bar at the entry's left or right edge; vertical flow
        // draws a full-width 3-high line.
        var indicator = horizontalFlow
            ? new Rect(insertAfter ? nearest.Bounds.Right : nearest.Bounds.Left, nearest.Bounds.Top, 3, nearest.Bounds.Height)
            : new Rect(0, insertAfter ? nearest.Bounds.Bottom : nearest.Bounds.Top, viewport.ActualWidth, 3);
        // Nearest index 4 with insertAfter gives slot 5.
        return (nearest.Index + (insertAfter ? 1 : 0), new Rect(viewport.TranslatePoint(indicator.TopLeft, this), indicator.Size));
    }
    static double DistanceSquared(Rect rect, Point local)
    {
        // Each axis distance is zero inside the span. A rect spanning 10 to 50 gives dx 10 for X
        // 60 and dx 0 for X 30.
        double dx = Math.Max(rect.Left - local.X, Math.Max(0, local.X - rect.Right));
        double dy = Math.Max(rect.Top - local.Y, Math.Max(0, local.Y - rect.Bottom));
        return dx * dx + dy * dy;
    }
}

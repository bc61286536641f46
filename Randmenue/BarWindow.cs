/*
 * Shows a borderless, topmost window docked at a screen edge that lists the contents of a main
 * folder and further sections as bands, including optional drive and network dashboards. The
 * constructor wires events and timers and then calls Rebuild. Rebuild lays out the header, band
 * viewport and optional clock footer, then calls Reload. Reload creates one FolderBand per visible
 * section key through AddBand, and each band creates its entry buttons through CreateEntryButton.
 * File system watchers restart a debounce timer that reloads the bands, and every settings change
 * writes to Model, then reloads or rebuilds and calls app.Save. Section and entry reordering use
 * drag data tagged with a per-window token and an overlay that draws drop indicators, while a 150
 * ms timer collapses and expands the docked bar through AutoHideTick and AutoHideDue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Randmenue.Licensing;

namespace Randmenue;

/// <summary>Bar window docked at a screen edge that shows folder contents in sections.</summary>
sealed class BarWindow : Window
{
    /// <summary>
    /// Owning application object, used for saving, the Pro edition flag, activation prompts, skins
    /// and bar management.
    /// </summary>
    readonly App app;
    /// <summary>
    /// Sampled on each auto-hide tick. The constructor installs a default that reads the real
    /// cursor, left button and capture tool, unless the caller passes its own delegate.
    /// </summary>
    private readonly Func<AutoHideInput> readAutoHideInput;
    /// <summary>
    /// Settings this window reads and changes in place. Most changes are followed by a Reload or
    /// Rebuild and then app.Save.
    /// </summary>
    public BarSettings Model { get; }
    /// <summary>
    /// Created in SourceInitialized, and only when registerDesktopBar is true. It stays null
    /// otherwise, and then auto-hide, edge resizing and repositioning do nothing.
    /// </summary>
    AppBar? dock;
    /// <summary>
    /// Holds one watcher per distinct real folder. StartWatcher rebuilds the list, and
    /// SuspendFolderUpdates and the Closed handler dispose of it.
    /// </summary>
    readonly List<FileSystemWatcher> watchers = [];
    /// <summary>
    /// Debounces watcher events. Its Tick reloads the bands once the bar is idle.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer refreshTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(350)
    };
    /// <summary>
    /// Drives AutoHideTick from construction until the window closes.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer hideTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };
    /// <summary>
    /// Updates the footer clock once a second. It runs only while a footer clock exists and the
    /// window is loaded.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer clockTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Skinned frame that hosts all content. Screenshots capture this element.
    /// </summary>
    readonly SkinFrame frame = new() { Decorate = true };
    /// <summary>
    /// Grid that Rebuild refills. Auto-hide hides it when the bar collapses.
    /// </summary>
    readonly Grid layout = new();
    /// <summary>
    /// Shares the host cell with the layout and draws above it. It is not hit-testable, so drag
    /// events pass through it to the bands underneath.
    /// </summary>
    readonly Grid reorderOverlay = new() { IsHitTestVisible = false, ClipToBounds = true };
    /// <summary>
    /// Panel holding one FolderBand per visible section, in section order.
    /// </summary>
    readonly BandPanel entries = new();
    /// <summary>
    /// Replaced with a new TextBlock on every Rebuild. FooterClock exposes the current instance.
    /// </summary>
    TextBlock clock = new();
    internal TextBlock? FooterClock => clock;
    internal bool HasFooterClock { get; private set; }
    /// <summary>
    /// Watcher problem text. UpdateClock appends it to the clock tooltip, and StartWatcher clears
    /// it.
    /// </summary>
    string? folderWatchError;
    internal ContextMenu? ActiveMenu => openMenu;
    /// <summary>
    /// Most recently created context menu. NewMenu closes the previous one before replacing it, so
    /// at most one menu is tracked.
    /// </summary>
    ContextMenu? openMenu;
    /// <summary>
    /// UTC time at which the pointer was last counted as inside. The auto-hide countdown is
    /// measured from this value.
    /// </summary>
    DateTime lastInside = DateTime.UtcNow;
    /// <summary>
    /// Until this UTC time, AutoHideDue treats the bar as in use.
    /// </summary>
    DateTime screenshotHoldUntil;
    bool draggingHeader;
    bool skinDialogOpen;
    /// <summary>
    /// Number of pastes in progress. PasteInto never lets it go above one.
    /// </summary>
    int pendingFileOperations;
    /// <summary>
    /// Header press position relative to the window, used to tell a click from a drag.
    /// </summary>
    Point dragStart;
    /// <summary>
    /// Data format for band reorder drags. The payload is reorderToken.
    /// </summary>
    const string SectionDragFormat = "Randmenue.FolderSection";
    /// <summary>
    /// Random for each window, so drag data carrying a token from any other window or process never
    /// matches.
    /// </summary>
    readonly string reorderToken = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Band being dragged. It is non-null only while DoDragDrop runs inside BeginSectionReorder.
    /// </summary>
    FolderBand? movingBand;
    const string EntryDragFormat = "Randmenue.EntryOrder";
    /// <summary>
    /// Entry drag state set by BeginEntryReorder and reset in its finally block when the drag ends.
    /// </summary>
    FolderBand? movingEntryBand;
    string? movingEntryPath;
    /// <summary>
    /// Pointer offset from the dragged entry's top-left corner, so the entry's new top-left follows
    /// the pointer in desktop mode.
    /// </summary>
    Point movingEntryOffset;
    /// <summary>
    /// All paths that move together: the band selection containing the dragged path, or just that
    /// path.
    /// </summary>
    IReadOnlyList<string> movingEntryPaths = Array.Empty<string>();
    /// <summary>
    /// True when the drag places entries freely in a desktop layout instead of reordering them.
    /// </summary>
    bool movingDesktopEntry;
    /// <summary>
    /// One-shot delay before the overflow list opens while an entry is dragged over the overflow
    /// button.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer entryMenuHover = new()
    {
        Interval = TimeSpan.FromMilliseconds(350)
    };
    /// <summary>
    /// Band index computed on each section drag-over. The drop handler passes it to
    /// Model.MoveSection.
    /// </summary>
    int insertionSlot;
    /// <summary>
    /// Clipping border around the band panel. It is used to clip the section drag indicator and to
    /// measure the free space in FillSection.
    /// </summary>
    Border? bandViewport;
    /// <summary>
    /// The header element in the horizontal layout, which Reload moves into the first band. It is
    /// null when the bar is vertical.
    /// </summary>
    DockPanel? inlineBarHeader;
    bool resizingEdge;
    bool resizePending;
    /// <summary>
    /// Side-by-side entry labels with their icon sizes, so an edge resize can recompute each
    /// label's MaxWidth.
    /// </summary>
    readonly List<(TextBlock, int)> entryLabels = [];
    /// <summary>
    /// Cursor position in screen pixels when the resize drag started. Every pointer delta is
    /// measured from it.
    /// </summary>
    Native.Point resizeOrigin;
    int originalWidth;
    int originalHeight;
    DpiScale resizeDpi;
    /// <summary>
    /// Thin thumb on the bar's inner edge that resizes the bar by dragging.
    /// </summary>
    internal Thumb EdgeResizeGrip { get; } = new();
    /// <summary>
    /// Count of native position changes reported by the AppBar, or zero when the bar is not docked.
    /// </summary>
    internal int NativePositionChanges => dock?.PositionChanges ?? 0;
    internal bool IsResizingEdge => resizingEdge;
    /// <summary>
    /// Left and right docking use the vertical layout, and top and bottom use the horizontal one.
    /// </summary>
    bool Vertical => Model.Edge is DockEdge.Left or DockEdge.Right;
    /// <summary>
    /// Skin actually shown, which EditionPolicy derives from the chosen skin and the edition.
    /// </summary>
    string EffectiveSkin => EditionPolicy.EffectiveSkin(Model.SkinId, app.IsPro);
    /// <summary>
    /// Section keys in display order, filtered by edition. Reload, ShowAllSections and the drag
    /// code all work from this list.
    /// </summary>
    IReadOnlyList<string> VisibleSectionKeys =>
        EditionPolicy.VisibleSections(Model.OrderedSectionKeys(), app.IsPro);
    /// <summary>
    /// Sets up the window itself. Docking waits for SourceInitialized, and watchers and the clock
    /// wait for Loaded, because both need the window to exist or be shown first.
    /// </summary>
    public BarWindow(App app, BarSettings model,
        Func<AutoHideInput>? readAutoHideInput = null, bool registerDesktopBar = true)
    {
        this.app = app;
        Model = model;
        this.readAutoHideInput = readAutoHideInput ?? (() =>
        {
            // The default input reads the cursor position in screen coordinates.
            Native.GetCursorPos(out var point);
            // A negative GetAsyncKeyState value means the left button is down. The capture tool
            // counts only while the bar is expanded.
            return new AutoHideInput(point, (Native.GetAsyncKeyState(1) < 0),
                dock?.Collapsed == false && BarScreenshot.CaptureToolIsActive());
        });
        // The skin has to be in the resources before the FindResource lookups below, which would
        // otherwise fail to find Surface and Line.
        SkinCatalog.Apply(Resources, EffectiveSkin);
        // The title uses the folder name without a trailing separator. For example, a folder
        // ending in "\Menu\" gives "Menu".
        Title = "Randmenü · " + Path.GetFileName(model.Folder.TrimEnd(Path.DirectorySeparatorChar));
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // The window does not take focus when shown and does not appear in the taskbar, so showing
        // the bar leaves the user's active window alone.
        ShowActivated = false;
        Topmost = true;
        Width = 240;
        Height = 500;
        frame.Background = (Brush)FindResource("Surface");
        frame.BorderBrush = (Brush)FindResource("Line");
        frame.BorderThickness = new Thickness(1);
        // Children of one grid cell stack in insertion order, so the grip draws above the overlay,
        // and the overlay draws above the bands.
        var host = new Grid();
        host.Children.Add(layout);
        host.Children.Add(reorderOverlay);
        host.Children.Add(EdgeResizeGrip);
        InitializeEdgeResize();
        frame.Child = host;
        Content = frame;
        AllowDrop = true;
        // External file drops use bubbling handlers. The reorder handlers use Preview events and
        // return early unless their own data format is present, so they can share the same events.
        DragOver += OnDragOver;
        Drop += OnDrop;
        PreviewDragOver += PreviewSectionDragOver;
        PreviewDrop += PreviewSectionDrop;
        PreviewDragOver += PreviewEntryDragOver;
        PreviewDrop += PreviewEntryDrop;
        PreviewDragLeave += (_, e) =>
        {
            // A drag leave also fires when moving between child elements. The overlay is cleared
            // only when the point has really left the window.
            Point position = e.GetPosition(this);
            if (position.X < 0 || position.Y < 0 || position.X >= ActualWidth || position.Y >= ActualHeight)
                reorderOverlay.Children.Clear();
        };
        // A right-click that no entry or band handled opens the bar options.
        MouseRightButtonUp += (_, e) =>
        {
            if (e.Handled == false) { ShowOptions(); e.Handled = true; }
        };
        // The AppBar needs the window handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) =>
        {
            if (registerDesktopBar)
            {
                dock = new AppBar(this, Model);
                // Device changes reported by the AppBar are forwarded to every drive dashboard, so
                // drive lists follow plugged and removed drives.
                dock.DevicesChanged += () =>
                {
                    foreach (var band in entries.Children.OfType<FolderBand>()) band.Dashboard?.DeviceChanged();
                };
            }
            Native.DarkCaption(this);
        };
        // Watchers are first started here, and the clock timer only starts when Rebuild created a
        // footer.
        Loaded += (_, _) =>
        {
            dock?.Reposition();
            StartWatcher();
            if (HasFooterClock)
            {
                UpdateClock();
                clockTimer.Start();
            }
        };
        // The Rendering event is static, so the handler has to be removed or it would keep firing
        // after close. All timers stop so no tick reaches a closed window.
        Closed += (_, _) =>
        {
            CompositionTarget.Rendering -= RenderEdgeResize;
            clockTimer.Stop();
            hideTimer.Stop();
            refreshTimer.Stop();
            entryMenuHover.Stop();
            foreach (var watcher in watchers) watcher.Dispose();
            dock?.Dispose();
        };
        refreshTimer.Tick += (_, _) =>
        {
            // The reload is put off while a menu is open, the mouse is captured, a band, entry or
            // drive is being dragged. The timer keeps running and tries again on the next 350 ms
            // tick.
            if (openMenu?.IsOpen == true || IsMouseCaptureWithin || movingBand != null
                || movingEntryBand != null || entries.Children.OfType<FolderBand>()
                    .Any(c => c.Dashboard?.IsDragging == true)) return;
            refreshTimer.Stop();
            // The icon cache is cleared before reloading so that changed files get fresh icons
            // instead of cached ones.
            ShellItems.ClearIcons();
            Reload();
        };
        // The hover timer fires once. The cursor is read again, so the overflow list only opens if
        // the pointer is still over the overflow button.
        entryMenuHover.Tick += (_, _) =>
        {
            entryMenuHover.Stop();
            if (movingEntryBand is null) return;
            Native.GetCursorPos(out var point);
            // The screen cursor point is converted into band coordinates before the overflow hit
            // test.
            var local = movingEntryBand.PointFromScreen(new(point.X, point.Y));
            if (movingEntryBand.IsOverOverflow(local)) movingEntryBand.ShowOverflow();
        };
        hideTimer.Tick += (_, _) => AutoHideTick();
        hideTimer.Start();
        clockTimer.Tick += (_, _) => UpdateClock();
        // F5 reloads icons, watchers and bands, and Escape closes the tracked context menu.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F5) Refresh();
            if (e.Key == Key.Escape) openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        };
        // Builds the initial layout. The clock timer is not started here, because IsLoaded is
        // still false.
        Rebuild();
    }
    /// <summary>
    /// Creates a header button. The tooltip also becomes the automation name, so symbol-only
    /// buttons are announced by their description.
    /// </summary>
    Button Button(string label, string tooltip, Action action)
    {
        var b = new Button
        {
            Content = label,
            ToolTip = tooltip,
            Margin = new(1),
            Padding = new(7, 3, 7, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        System.Windows.Automation.AutomationProperties.SetName(b, tooltip);
        b.Click += (_, _) => action();
        return b;
    }
    /// <summary>
    /// Used after changes to the edge, monitor, size, folder, auto-hide or labels. It also shows
    /// the layout, which auto-hide may have hidden, and restarts the auto-hide countdown before
    /// saving.
    /// </summary>
    public void Apply()
    {
        openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        layout.Visibility = Visibility.Visible;
        Rebuild();
        dock?.Configure();
        lastInside = DateTime.UtcNow;
        app.Save();
    }
    /// <summary>
    /// Recreates header, band viewport and footer for the current edge and skin, then calls Reload
    /// for the bands. Changing orientation or skin needs this full pass, while content changes only
    /// need Reload.
    /// </summary>
    void Rebuild()
    {
        Title = "Randmenü · " + Path.GetFileName(Model.Folder.TrimEnd(Path.DirectorySeparatorChar));
        // The skin is applied again before the brushes are looked up, so a skin change takes
        // effect in all brushes fetched below.
        SkinCatalog.Apply(Resources, EffectiveSkin);
        frame.SkinId = EffectiveSkin;
        // The frame's skin id changes in place, so it is redrawn explicitly.
        frame.InvalidateVisual();
        frame.Padding = new(0);
        frame.Background = (Brush)FindResource("Surface");
        frame.BorderBrush = (Brush)FindResource("Line");
        Background = frame.Background;
        ConfigureEdgeResize();
        // The band panel is detached from the old viewport first, because a WPF element can only
        // have one parent and will be added to a new Border below.
        if (bandViewport is not null) bandViewport.Child = null;
        layout.Children.Clear();
        layout.RowDefinitions.Clear();
        layout.ColumnDefinitions.Clear();
        // Vertical bars stack header, bands and footer in three rows, and only the middle row
        // stretches. Horizontal bars use a stretching band column and an auto-sized footer column,
        // because the header moves into the first band.
        if (Vertical)
        {
            layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        }
        else
        {
            layout.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        }
        var header = new DockPanel
        {
            Margin = new(4),
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            ToolTip = "Zum Verschieben am Kopf anfassen und an einen Bildschirmrand ziehen."
        };
        // In a DockPanel, the first child docked right takes the outermost position, so the
        // options button ends up rightmost with the plus button to its left.
        var options = Button("⋯", "Leistenoptionen", ShowOptions);
        options.Cursor = Cursors.Hand;
        DockPanel.SetDock(options, Dock.Right);
        header.Children.Add(options);
        var addCategory = Button("+", "Neue Kategorie erstellen", ShowCreateCategory);
        addCategory.Cursor = Cursors.Hand;
        DockPanel.SetDock(addCategory, Dock.Right);
        header.Children.Add(addCategory);
        var title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock
        {
            Text = "⠿",
            FontSize = 20,
            Foreground = (Brush)FindResource("Accent"),
            Margin = new(2, 0, 9, 0)
        });
        header.Children.Add(title);
        // The horizontal header is compacted to fit inside a band. LastChildFill is off so the
        // grip does not stretch, and the two buttons get fixed small sizes.
        if (!Vertical)
        {
            header.Margin = new(0);
            header.LastChildFill = false;
            header.Background = null;
            var grip = (TextBlock)title.Children[0];
            grip.FontSize = 16;
            grip.Margin = new(3, 0, 0, 0);
            title.Width = 24;
            DockPanel.SetDock(title, Dock.Left);
            foreach (var narrowButton in new[] { addCategory, options })
            {
                narrowButton.Padding = new(0);
                narrowButton.Margin = new(1, 0, 1, 0);
                narrowButton.Width = 26;
                narrowButton.Height = 24;
                narrowButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            }
            header.ToolTip = "Am Punktgriff anfassen und die gesamte Leiste an einen Bildschirmrand ziehen.";
        }
        // Pressing the header starts a bar move. Capturing the mouse keeps move and release events
        // arriving after the pointer leaves the header.
        header.MouseLeftButtonDown += (_, e) =>
        {
            // Clicks on the header buttons or on anything inside them must not start a bar drag.
            if (e.OriginalSource is Button || FindParentButton(e.OriginalSource as DependencyObject)) return;
            dragStart = e.GetPosition(this);
            draggingHeader = true;
            header.CaptureMouse();
            e.Handled = true;
        };
        // During the move, the tooltip names the edge the bar would dock to if released now.
        header.MouseMove += (_, e) =>
        {
            if (!draggingHeader || e.LeftButton != MouseButtonState.Pressed) return;
            Native.GetCursorPos(out var point);
            // The monitor is picked from the cursor position, so a bar can be dragged to another
            // screen.
            var screen = Forms.Screen.FromPoint(new(point.X, point.Y));
            header.ToolTip = "Loslassen: " + EdgeLabel(NearestEdge(screen, point));
        };
        // On release, the bar is docked at the nearest edge of the screen under the cursor. Apply
        // then repositions it and saves.
        header.MouseLeftButtonUp += (_, e) =>
        {
            if (!draggingHeader) return;
            draggingHeader = false;
            header.ReleaseMouseCapture();
            // A release that moved less than 10 DIPs counts as a click and does not move the bar.
            if ((e.GetPosition(this) - dragStart).Length >= 10)
            {
                Native.GetCursorPos(out var point);
                var screen = Forms.Screen.FromPoint(new(point.X, point.Y));
                Model.Edge = NearestEdge(screen, point);
                Model.Monitor = screen.DeviceName;
                Apply();
                e.Handled = true;
            }
        };
        // Clears the drag flag when capture is lost some other way. Otherwise the flag would keep
        // AutoHideDue from collapsing the bar.
        header.LostMouseCapture += (_, _) => draggingHeader = false;
        // In the horizontal layout the header is not a grid child. Reload hosts it inside the
        // first band instead.
        inlineBarHeader = Vertical ? null : header;
        if (Vertical) layout.Children.Add(header);
        entries.Orientation = Vertical ? Orientation.Vertical : Orientation.Horizontal;
        entries.Margin = new(3);
        // The border clips the band panel to the viewport, so bands that grow beyond it are cut
        // off at its edge.
        var bandView = new Border { Child = entries, ClipToBounds = true };
        bandViewport = bandView;
        if (Vertical) Grid.SetRow(bandView, 1);
        layout.Children.Add(bandView);
        // The clock TextBlock is replaced on every rebuild. The timer is started here only when
        // the window is already loaded, because the Loaded handler starts it on first show.
        HasFooterClock = app.ShowsClockFor(Model);
        clock = new();
        if (HasFooterClock)
        {
            // The footer has two rows: a one-pixel separator line, then the clock centred below
            // it.
            var footer = new Grid { Margin = new(6, 4, 6, 6) };
            footer.RowDefinitions.Add(new() { Height = GridLength.Auto });
            footer.RowDefinitions.Add(new() { Height = GridLength.Auto });
            footer.Children.Add(new Border
            {
                Height = 1,
                Background = (Brush)FindResource("Line"),
                Margin = new(0, 0, 0, 8)
            });
            clock = new()
            {
                FontSize = 18,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)FindResource("Ink"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Automation.AutomationProperties.SetName(clock, "Uhrzeit");
            Grid.SetRow(clock, 1);
            footer.Children.Add(clock);
            UpdateClock();
            // The footer goes below the bands in the vertical layout and to their right in the
            // horizontal one.
            if (Vertical) Grid.SetRow(footer, 2); else Grid.SetColumn(footer, 1);
            layout.Children.Add(footer);
            if (IsLoaded) clockTimer.Start();
        }
        else clockTimer.Stop();
        Reload();
    }
    /// <summary>
    /// Shows the local time as 24-hour hours, minutes and seconds. The tooltip holds the German
    /// long date and, on a second line, any folder watch error.
    /// </summary>
    void UpdateClock()
    {
        if (!HasFooterClock) return;
        var now = DateTime.Now;
        clock.Text = now.ToString("HH:mm:ss");
        clock.ToolTip = now.ToString("dddd, dd. MMMM yyyy",
            System.Globalization.CultureInfo.GetCultureInfo("de-DE")) +
            (folderWatchError is null ? "" : "\n" + folderWatchError);
    }
    /// <summary>
    /// Gives the thumb a template with a transparent border named Edge. It turns to the Accent
    /// brush while hovered or dragged, and as a dynamic resource it follows skin changes.
    /// </summary>
    void InitializeEdgeResize()
    {
        System.Windows.Automation.AutomationProperties.SetName(EdgeResizeGrip,
            "Leistenbreite oder -höhe am Innenrand ändern");
        // The grip is focusable so it can receive the Escape key during a drag.
        EdgeResizeGrip.Focusable = true;
        var border = new FrameworkElementFactory(typeof(Border)) { Name = "Edge" };
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var template = new ControlTemplate(typeof(Thumb)) { VisualTree = border };
        foreach (var property in new[] { UIElement.IsMouseOverProperty, Thumb.IsDraggingProperty })
        {
            var trigger = new Trigger { Property = property, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty,
                new DynamicResourceExtension("Accent"), "Edge"));
            template.Triggers.Add(trigger);
        }
        EdgeResizeGrip.Template = template;
        // Escape cancels the drag, which raises DragCompleted with Canceled set, so the original
        // size is restored there.
        EdgeResizeGrip.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && EdgeResizeGrip.IsDragging)
            {
                EdgeResizeGrip.CancelDrag();
                e.Handled = true;
            }
        };
        EdgeResizeGrip.DragStarted += (_, _) =>
        {
            resizingEdge = true;
            // The cursor position is stored in screen pixels. ResizeFromPointer measures every
            // later position from it, so rounding does not add up over many deltas.
            Native.GetCursorPos(out resizeOrigin);
            resizePending = false;
            // The handler is removed before it is added, so a repeated drag start never subscribes
            // it twice.
            CompositionTarget.Rendering -= RenderEdgeResize;
            CompositionTarget.Rendering += RenderEdgeResize;
            // The original size is kept so that pressing Escape can restore it in DragCompleted.
            originalWidth = Model.Width;
            originalHeight = Model.Height;
            // The DPI is captured once per drag and used to turn pixel deltas into DIPs.
            resizeDpi = VisualTreeHelper.GetDpi(this);
            // An open menu is closed, so it does not float at the old bar size during the resize.
            openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        };
        // The thumb's own delta is ignored. The cursor is read again and measured against the
        // start point, because the window moves while it is being resized.
        EdgeResizeGrip.DragDelta += (_, e) =>
        {
            Native.GetCursorPos(out var point);
            ResizeFromPointer(point);
            e.Handled = true;
        };
        // Ends the drag. The pending size is applied directly, because the last Rendering callback
        // may not have run. The flags are then reset so auto-hide may run again.
        EdgeResizeGrip.DragCompleted += (_, e) =>
        {
            CompositionTarget.Rendering -= RenderEdgeResize;
            // A cancelled drag restores the size it started with. Either way, the final size is
            // applied and saved once.
            if (e.Canceled)
            {
                Model.Width = originalWidth;
                Model.Height = originalHeight;
            }
            UpdateSizingText();
            dock?.Reposition();
            resizePending = false;
            resizingEdge = false;
            lastInside = DateTime.UtcNow;
            app.Save();
        };
    }
    /// <summary>
    /// Places the grip on the inner edge, opposite the docked one. For example, a bar docked left
    /// gets the grip on its right side. The grip is 6 DIPs thick and stretches along the bar, since
    /// NaN means automatic size.
    /// </summary>
    void ConfigureEdgeResize()
    {
        EdgeResizeGrip.Cursor = Vertical ? Cursors.SizeWE : Cursors.SizeNS;
        EdgeResizeGrip.ToolTip = Vertical
            ? "Innenrand ziehen: Leistenbreite ändern"
            : "Innenrand ziehen: Leistenhöhe ändern";
        EdgeResizeGrip.Width = Vertical ? 6 : double.NaN;
        EdgeResizeGrip.Height = Vertical ? double.NaN : 6;
        EdgeResizeGrip.HorizontalAlignment = Model.Edge == DockEdge.Left
            ? HorizontalAlignment.Right
            : Model.Edge == DockEdge.Right
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Stretch;
        EdgeResizeGrip.VerticalAlignment = Model.Edge == DockEdge.Top
            ? VerticalAlignment.Bottom
            : Model.Edge == DockEdge.Bottom
                ? VerticalAlignment.Top
                : VerticalAlignment.Stretch;
        layout.Margin = Vertical ? new(2, 0, 2, 0) : new(0, 2, 0, 2);
    }
    /// <summary>
    /// Returns at once unless an edge drag is active and the bar is docked. It only updates the
    /// model and leaves the window to RenderEdgeResize.
    /// </summary>
    internal void ResizeFromPointer(Native.Point pointer)
    {
        if (!resizingEdge || dock is null) return;
        // The screen bounds are in physical pixels, which is why they are divided by the DPI scale
        // below.
        var bounds = dock.Screen.Bounds;
        if (Vertical)
        {
            // The pointer delta is in physical pixels and is converted to DIPs. It is negated for
            // the right and bottom edges, where the inner edge grows toward smaller coordinates.
            var delta = (pointer.X - resizeOrigin.X) / resizeDpi.DpiScaleX
                * (Model.Edge == DockEdge.Right ? -1 : 1);
            // The width ranges from 160 to at most 960 DIPs, leaving 96 DIPs of screen free.
            // Example: on a 1280 px screen at 100 %, the limit is min(960, 1184) = 960. At 200 %
            // it is min(960, 640 − 96) = 544.
            var maximum = Math.Max(160, Math.Min(BarSettings.MaximumWidth,
                (int)(bounds.Width / resizeDpi.DpiScaleX) - 96));
            Model.Width = Math.Clamp((int)Math.Round(originalWidth + delta), 160, maximum);
        }
        else
        {
            var delta = (pointer.Y - resizeOrigin.Y) / resizeDpi.DpiScaleY
                * (Model.Edge == DockEdge.Bottom ? -1 : 1);
            // The height ranges from 120 to at most 640 DIPs. Example: a 1080 px screen at 150 %
            // gives min(640, 720 − 96) = 624.
            var maximum = Math.Max(120, Math.Min(BarSettings.MaximumHeight,
                (int)(bounds.Height / resizeDpi.DpiScaleY) - 96));
            Model.Height = Math.Clamp((int)Math.Round(originalHeight + delta), 120, maximum);
        }
        // The drag only records the new size. The actual repositioning is done at most once per
        // rendered frame by RenderEdgeResize.
        resizePending = true;
    }
    /// <summary>
    /// Runs once per rendered frame while a resize drag is active. It coalesces any number of
    /// DragDelta events into one reposition per frame.
    /// </summary>
    void RenderEdgeResize(object? sender, EventArgs e)
    {
        if (!resizingEdge || !resizePending) return;
        resizePending = false;
        UpdateSizingText();
        dock?.Reposition();
    }
    /// <summary>
    /// Recomputes each side label's width limit from the current bar width. For example, width 240
    /// with 16-pixel icons gives 144, and the floor of 24 applies on very narrow bars. Horizontal
    /// bars use a fixed 150.
    /// </summary>
    void UpdateSizingText()
    {
        foreach (var (label, iconSize) in entryLabels)
            label.MaxWidth = Vertical ? Math.Max(24, Model.Width - iconSize - 80) : 150;
    }
    /// <summary>
    /// Walks up from the clicked element and returns true if any ancestor is a Button, so clicks on
    /// button content do not start a bar drag.
    /// </summary>
    static bool FindParentButton(DependencyObject? item)
    {
        while (item is not null)
        {
            if (item is Button) return true;
            // Content elements such as Run are not visuals, so their logical parent is followed
            // instead.
            item = item is FrameworkContentElement content
                ? content.Parent
                : VisualTreeHelper.GetParent(item);
        }
        return false;
    }

    /// <summary>
    /// Picks the edge the point is closest to. On ties, the order Left, Right, Top, Bottom decides,
    /// because OrderBy is stable.
    /// </summary>
    internal static DockEdge NearestEdge(Forms.Screen screen, Native.Point p)
    {
        var b = screen.Bounds;
        return new[]
        {
            (DockEdge.Left, Math.Abs(p.X - b.Left)),
            (DockEdge.Right, Math.Abs(b.Right - p.X)),
            (DockEdge.Top, Math.Abs(p.Y - b.Top)),
            (DockEdge.Bottom, Math.Abs(b.Bottom - p.Y))
        }.OrderBy(x => x.Item2).First().Item1;
    }

    /// <summary>
    /// Any value other than Left, Right and Top gets the bottom label.
    /// </summary>
    internal static string EdgeLabel(DockEdge edge) => edge switch
    {
        DockEdge.Left => "Links",
        DockEdge.Right => "Rechts",
        DockEdge.Top => "Oben",
        _ => "Unten"
    };

    /// <summary>
    /// Replaces every band with a fresh one built from the current model and folder contents, while
    /// keeping selections and the inline header. Rebuild calls it after layout changes, and most
    /// content changes call it directly.
    /// </summary>
    void Reload()
    {
        // The horizontal header lives inside the first band. It is taken out of its old parent
        // before the bands are cleared, so that it can be installed again below.
        if (inlineBarHeader?.Parent is Grid parent) parent.Children.Remove(inlineBarHeader);
        // The selection of each band is captured by section key before the bands are rebuilt, and
        // restored to the new bands that have the same key.
        var oldSelections = entries.Children.OfType<FolderBand>()
            .ToDictionary(b => b.SectionKey, b => b.Selection?.Paths
                ?? Array.Empty<string>());
        // Label tracking is reset because the old entry buttons are discarded. CreateEntryButton
        // fills the list again for the new bands.
        entryLabels.Clear();
        entries.Children.Clear();
        foreach (var key in VisibleSectionKeys)
            if (key == BarSettings.PrimarySection)
            {
                // The primary band takes its settings from the root fields of the model. Its
                // callback writes changed extents back there.
                AddBand(key, Model.Folder, Model.RootExtent, Model.RootExpandedExtent, Model.RootDisplay, (value, expanded) =>
                {
                    Model.RootExtent = value;
                    Model.RootExpandedExtent = expanded;
                }, primary: true);
            }
            else
            {
                // First throws if a visible key has no matching section. Keys are matched to
                // Sections.Folder without regard to case.
                var section = Model.Sections.First(s => string.Equals(
                    s.Folder, key, StringComparison.OrdinalIgnoreCase));
                // Each further band writes its extents back into its own section object. The saved
                // sizes therefore belong to the section, not the band instance.
                AddBand(key, section.Folder, section.Extent, section.ExpandedExtent, section.Display, (value, expanded) =>
                {
                    section.Extent = value;
                    section.ExpandedExtent = expanded;
                }, primary: false);
            }
        foreach (var band in entries.Children.OfType<FolderBand>())
            if (oldSelections.TryGetValue(band.SectionKey, out var paths))
                band.Selection?.Restore(paths);
        // Only in the horizontal layout is the bar header placed inside the first band, because
        // Rebuild leaves inlineBarHeader null when the bar is vertical.
        if (inlineBarHeader is not null)
            entries.Children.OfType<FolderBand>().FirstOrDefault()?.InstallBarHeader(inlineBarHeader);
    }
    /// <summary>
    /// Builds one band for a section key and adds it to the panel. The display mode decides labels
    /// and the automatic icon size, and the folder value decides whether the band lists files or
    /// hosts a drive or network dashboard.
    /// </summary>
    void AddBand(string key, string folder, double extent, double expandedExtent,
        EntryDisplay display, Action<double, double> changed, bool primary)
    {
        // Folder values "::computer" and "::network" select the drive and network dashboards
        // instead of a file listing.
        bool computer = folder == BarSettings.ComputerSection;
        bool network = folder == BarSettings.NetworkSection;
        // Unlike Reload, this lookup is case-sensitive. A section is found only when its stored
        // folder matches exactly.
        var section = primary ? null : Model.Sections.First(s => s.Folder == folder);
        // For non-primary bands, the section was found just above, so these dereferences assume a
        // matching section exists.
        var configuredIcon = primary ? Model.RootIconSize : section!.IconSize;
        var fontSize = primary ? Model.RootFontSize : section!.FontSize;
        var autoFit = primary ? Model.RootAutoFit : section!.AutoFit;
        bool labelsBelow = display is EntryDisplay.IconsWithTextBelow or EntryDisplay.Desktop;
        // Labels appear for the two modes with labels below, for small icons with text, and for
        // the default mode when the bar-wide ShowLabels is on. Default with ShowLabels off gives
        // icons only.
        bool labels = labelsBelow || display == EntryDisplay.SmallIconsWithText
            || (display == EntryDisplay.Default && Model.ShowLabels);
        // A configured icon size of 0 means automatic: 32 for labels below, 16 for labels beside,
        // and 24 for icons only.
        var iconSize = configuredIcon == 0 ? labelsBelow ? 32
            : labels ? 16 : 24 : configuredIcon;
        // Only the computer band gets a drive dashboard, and only the network band gets network
        // content. Exactly one of them, or neither, is passed to the band as its content.
        var dashboard = computer ? new DriveDashboard(
            fontSize, section!.DriveOrder, app.Save, EffectiveSkin) : null;
        var networkContent = network ? new NetworkDashboard(fontSize) : null;
        // The band is declared first so that the lambdas passed to its constructor can refer to
        // it. Those lambdas run only after construction.
        FolderBand? band = null;
        band = new FolderBand(folder, Vertical, labels, extent, expandedExtent, changed,
            app.Save,
            path => CreateEntryButton(path, folder, labels, iconSize, fontSize, key, labelsBelow,
                display == EntryDisplay.Desktop),
            (path, anchor) =>
            {
                // The overflow button shows hidden drives for the computer band, the network list
                // for the network band, and hidden entries otherwise.
                if (computer) ShowComputerMenu(anchor, dashboard!, band!.OverflowDrives);
                else if (network) ShowNetworkMenu(anchor, networkContent);
                else OpenOverflowMenu(path, anchor, band!.OverflowPaths);
            }, (anchor) => ShowBandOptions(folder, primary, anchor),
            (e, target) =>
            {
                // Dashboard bands refuse file drops. Other bands treat dropped folders as new
                // sections and other items as shortcuts into this folder.
                if (computer || network) { e.Effects = DragDropEffects.None; e.Handled = true; }
                else AddDropped(e, target, foldersAsSections: true);
            }, network ? networkContent : dashboard,
            SectionTitle(key),
            iconSize, fontSize, autoFit,
            value =>
            {
                if (primary) Model.RootAutoFit = value;
                else section!.AutoFit = value;
            }, path => ReadOrderedEntries(path, key),
            skinId: EffectiveSkin,
            headingIcon: primary ? Model.RootHeadingIcon : section!.HeadingIcon, labelsBelow: labelsBelow,
            desktopPositions: display == EntryDisplay.Desktop ? DesktopPositions(key) : null)
        { SectionKey = key };
        // Dragging a band's header starts a section reorder in this window.
        band.ReorderRequested += BeginSectionReorder;
        // A paste with no path goes into the band's folder. A path pastes into that entry when it
        // is a menu folder, and into the band's folder otherwise.
        band.PasteRequested += path =>
            PasteInto(path is null
                ? folder
                : ShellItems.MenuFolder(path) ?? folder);
        band.ContentMenuRequested += anchor => ShowFolderContentMenu(folder, band, anchor);
        entries.Children.Add(band);
    }
    /// <summary>
    /// Builds the button for one entry. Folder entries, detected by a non-null menu folder, open a
    /// drop-down menu and accept file drops. Other entries open through the shell. Layout depends
    /// on whether labels are shown, beside or below the icon.
    /// </summary>
    Button CreateEntryButton(string path, string parentFolder, bool labels, int iconSize, int fontSize, string sectionKey, bool labelsBelow = false, bool desktop = false)
    {
        var target = ShellItems.MenuFolder(path);
        // Side-by-side layout uses three columns: icon, stretching label, and a chevron for
        // folders.
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        if (labelsBelow)
        {
            panel.ColumnDefinitions.Clear();
            panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // The label row below the icon is sized for two lines. For example, font size 12 gives
            // 31.2 DIPs.
            panel.RowDefinitions.Add(new() { Height = new GridLength(fontSize * 2.6) });
        }
        var icon = new Image
        {
            Source = ShellItems.Icon(path, iconSize),
            Width = iconSize,
            Height = iconSize,
            Stretch = Stretch.Uniform,
            Margin = labelsBelow ? new(0, 0, 0, 4) : new(0, 0, labels ? 5 : 0, 0),
            HorizontalAlignment = labelsBelow ? HorizontalAlignment.Center
                : HorizontalAlignment.Stretch
        };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        // For example, a 16-pixel icon at 200 % requests 32 pixels. If the sharper icon cannot be
        // fetched, the first one stays.
        icon.Loaded += async (_, _) =>
        {
            // The first icon is requested at logical size. Once loaded, a version at device pixels
            // replaces it. Example: 24 at 150 % gives 36.
            var dpi = (int)Math.Ceiling(iconSize * VisualTreeHelper.GetDpi(icon).DpiScaleX);
            var high = await ShellItems.IconAsync(path, dpi);
            if (high is not null) icon.Source = high;
        };
        // With labels, the icon goes into the grid. Without them, the image itself becomes the
        // button content.
        if (labels) panel.Children.Add(icon);
        if (labels)
        {
            var text = new TextBlock
            {
                Text = ShellItems.Label(path),
                FontSize = fontSize,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = Vertical ? Math.Max(24, Model.Width - iconSize - 80) : 150
            };
            if (labelsBelow)
            {
                // Labels below wrap to at most two centred lines. For example, font size 12 gives
                // a line height of 15 and a maximum height of 30.
                text.MaxWidth = FolderBand.LabelTileWidth(iconSize) - 14;
                text.LineHeight = fontSize * 1.25;
                text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                text.MaxHeight = text.LineHeight * 2;
                text.TextWrapping = TextWrapping.Wrap;
                text.TextAlignment = TextAlignment.Center;
                text.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetRow(text, 1);
            }
            else
            {
                // Only side-by-side labels are tracked, so that an edge resize can adjust their
                // width live. Labels below use a fixed tile width.
                entryLabels.Add((text, iconSize));
                Grid.SetColumn(text, 1);
            }
            panel.Children.Add(text);
            // The chevron marks folder entries in the side-by-side layout only.
            if (target is not null && !labelsBelow)
            {
                var more = new TextBlock
                {
                    Text = "›",
                    FontSize = 15,
                    Foreground = (Brush)FindResource("Muted"),
                    Margin = new(8, 0, 0, 0)
                };
                Grid.SetColumn(more, 2);
                panel.Children.Add(more);
            }
        }
        var button = new Button
        {
            Content = labels ? panel : icon,
            ToolTip = path,
            Margin = labels ? new(1, 0, 1, 0) : new(1),
            Padding = labels ? new(6, 2, 6, 2) : new(6),
            HorizontalContentAlignment = labels
                ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Desktop tiles show the name and full path in a wrapped tooltip that appears after 350 ms
        // and stays up to a minute.
        if (desktop)
        {
            button.ToolTip = new TextBlock
            {
                Text = ShellItems.Label(path) + "\n" + path,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 520
            };
            ToolTipService.SetInitialShowDelay(button, 350);
            ToolTipService.SetShowDuration(button, 60000);
        }
        // Labels below use fixed tiles, sized by FolderBand, so the tiles line up in a grid.
        if (labelsBelow)
        {
            button.Margin = new(1);
            button.Padding = new(6);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.Width = FolderBand.LabelTileWidth(iconSize) - 2;
            button.Height = FolderBand.LabelTileHeight(iconSize, fontSize) - 2;
        }
        // With padding 6 on each side, a 24-pixel icon gives a 36-DIP button, and a 16-pixel icon
        // is raised to the 30-DIP minimum.
        if (labels == false)
        {
            button.HorizontalAlignment = HorizontalAlignment.Left;
            // Icon-only buttons are square and at least 30 DIPs across.
            button.Height = button.Width = Math.Max(30,
                iconSize + button.Padding.Left + button.Padding.Right);
        }
        EntryDragGesture? gesture = null;
        // The gesture is declared first so that the callback can read its down point.
        gesture = new EntryDragGesture(button, () => BeginEntryReorder(
            button, sectionKey, path, gesture!.Down));
        System.Windows.Automation.AutomationProperties.SetName(button, ShellItems.Label(path));
        button.Click += (_, _) =>
        {
            // A click that ended a drag must not also open the entry.
            if (gesture.SuppressClick) return;
            // A folder entry opens its contents as a context menu under the button.
            if (target is null) ShellItems.Open(path);
            else OpenFolderMenu(target, button);
        };
        // The entry menu replaces the bar menu. Marking the event handled keeps the window-level
        // handler from also opening the options.
        button.MouseRightButtonUp += (_, e) =>
        {
            ShowEntryMenu(path, target, parentFolder, button);
            e.Handled = true;
        };
        // Files dropped on a folder entry become shortcuts inside that folder, never new sections.
        if (target is not null)
        {
            button.AllowDrop = true;
            button.DragOver += (_, e) => SetDropEffect(e);
            button.Drop += (_, e) => AddDropped(e, target, foldersAsSections: false);
        }
        return button;
    }
    /// <summary>
    /// Asks for a folder and adds it as a section. Cancelling the picker does nothing.
    /// </summary>
    void ChooseSection()
    {
        var folder = App.PickFolder();
        if (folder is not null) AddSection(folder);
    }
    /// <summary>
    /// Adds a real folder as a new section, with the path normalised to a full path. It returns
    /// quietly when that folder is already the primary folder or a section, compared without case.
    /// Watchers are restarted so the new folder is watched.
    /// </summary>
    internal void AddSection(string folder)
    {
        folder = Path.GetFullPath(folder);
        if (string.Equals(Path.GetFullPath(Model.Folder), folder, StringComparison.OrdinalIgnoreCase)
            || Model.Sections.Any(s => string.Equals(s.Folder, folder, StringComparison.OrdinalIgnoreCase))) return;
        // The duplicate check runs before the edition limit, so re-adding an existing folder never
        // shows the activation prompt.
        if (!EditionPolicy.CanAddFolder(Model.OrderedSectionKeys(), app.IsPro)) { app.ShowActivation(); return; }
        Model.Sections.Add(new() { Folder = folder, Extent = 0 });
        StartWatcher();
        Reload();
        app.Save();
    }

    /// <summary>
    /// Adds the drive dashboard section in the Pro edition only. At most one exists per bar, and it
    /// starts 280 DIPs long.
    /// </summary>
    internal void AddComputerSection()
    {
        if (!app.IsPro) { app.ShowActivation(); return; }
        if (Model.Sections.Any(s => s.Folder == BarSettings.ComputerSection)) return;
        Model.Sections.Add(new()
        {
            Folder = BarSettings.ComputerSection,
            Extent = 280,
            ExpandedExtent = 280
        });
        Reload();
        app.Save();
    }

    /// <summary>
    /// Adds the network section in the Pro edition only. At most one exists per bar, and it starts
    /// 240 DIPs long with the network heading icon.
    /// </summary>
    internal void AddNetworkSection()
    {
        if (!app.IsPro) { app.ShowActivation(); return; }
        if (Model.Sections.Any(s => s.Folder == BarSettings.NetworkSection)) return;
        Model.Sections.Add(new()
        {
            Folder = BarSettings.NetworkSection, HeadingIcon = "network", Extent = 240, ExpandedExtent = 240
        });
        Reload();
        app.Save();
    }

    void ShowNetworkMenu(FrameworkElement anchor, NetworkDashboard? dashboard)
    {
        var menu = NewMenu(anchor);
        FillNetworkItems(menu.Items, dashboard);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Always offers the system network view. With a dashboard, it also adds refresh, a separator,
    /// one item per found computer, or a disabled placeholder when none were found.
    /// </summary>
    void FillNetworkItems(ItemCollection items, NetworkDashboard? dashboard)
    {
        items.Add(Item("Windows-Netzwerkübersicht öffnen ↗", ShellItems.OpenNetwork));
        if (dashboard is null) return;
        items.Add(Item("Netzwerkrechner aktualisieren", dashboard.Refresh));
        items.Add(new Separator());
        foreach (var computer in dashboard.Computers)
        {
            var item = Item(computer.Name, () => ShellItems.OpenNetworkComputer(computer.Path));
            item.ToolTip = computer.Path;
            item.Icon = CategoryIcons.Create("network", (Brush)FindResource("Ink"), 18);
            items.Add(item);
        }
        if (dashboard.Computers.Count == 0)
            items.Add(new MenuItem { Header = "Noch keine Rechner gefunden", IsEnabled = false });
    }

    /// <summary>
    /// Lists the drives hidden in the band's overflow when there are any, and all known drives
    /// otherwise.
    /// </summary>
    void ShowComputerMenu(FrameworkElement anchor, DriveDashboard dashboard, IReadOnlyList<DriveSnapshot> hidden)
    {
        var menu = NewMenu(anchor);
        menu.Items.Add(Item("Arbeitsplatz im Explorer öffnen ↗", ShellItems.OpenComputer));
        menu.Items.Add(Item("Speicheranzeige aktualisieren", dashboard.RefreshNow));
        FillDriveItems(menu.Items, hidden.Count > 0 ? hidden : dashboard.Snapshot);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds the options menu for one band. Folder sections get display, order, paste and
    /// hidden-entry items. The computer section gets drive-order reset. Both dashboard types only
    /// get a font size dialog.
    /// </summary>
    void ShowBandOptions(string folder, bool primary, FrameworkElement anchor)
    {
        var menu = NewMenu(anchor);
        bool computer = folder == BarSettings.ComputerSection;
        bool network = folder == BarSettings.NetworkSection;
        menu.Items.Add(Item(network ? "Windows-Netzwerkübersicht öffnen ↗"
            : computer ? "Arbeitsplatz im Explorer öffnen ↗"
            : "Ordner im Explorer öffnen ↗", () =>
        {
            if (network) ShellItems.OpenNetwork();
            else if (computer) ShellItems.OpenComputer();
            else ShellItems.Open(folder);
        }));
        // Later callbacks take the primary marker for the main band and the folder string for
        // others.
        var key = primary ? BarSettings.PrimarySection : folder;
        menu.Items.Add(Item("Überschrift und Symbol …", () => ShowCategoryAppearance(key)));
        menu.Items.Add(Item("Bereich umbenennen …", () => ShowRename(key)));

        var currentDisplay = primary
            ? Model.RootDisplay
            : Model.Sections.First(s => s.Folder == folder).Display;
        var display = new MenuItem { Header = "Darstellung der Einträge" };
        // Each display mode is checkable, and only the band's current mode is checked.
        foreach (var (value, label) in new[]
                 {
                     (EntryDisplay.IconsOnly, "Nur Symbole"),
                     (EntryDisplay.SmallIconsWithText, "Kleine Symbole mit Text"),
                     (EntryDisplay.IconsWithTextBelow, "Symbole mit Text darunter"),
                     (EntryDisplay.Desktop, "Wie auf dem Desktop"),
                     (EntryDisplay.Default, "Wie für die gesamte Leiste")
                 })
            display.Items.Add(Item(label,
                () => SetSectionDisplay(primary ? BarSettings.PrimarySection : folder, value),
                currentDisplay == value));
        if (!computer && !network) menu.Items.Add(display);
        // Icon sizes and position reset are offered only for desktop display on folder sections.
        // An automatic size of 0 is shown as 32, which matches the automatic size for labels
        // below.
        if (currentDisplay == EntryDisplay.Desktop && !computer && !network)
        {
            var sizeMenu = new MenuItem { Header = "Symbolgröße" };
            int currentIcon = primary ? Model.RootIconSize
                : Model.Sections.First(s => s.Folder == folder).IconSize;
            int currentFont = primary ? Model.RootFontSize
                : Model.Sections.First(s => s.Folder == folder).FontSize;
            int[] sizes = { 16, 24, 32, 40, 48, 64 };
            foreach (var pixels in sizes)
                sizeMenu.Items.Add(Item($"{pixels} Pixel",
                    () => SetSectionAppearance(key, pixels, currentFont),
                    (currentIcon == 0 ? 32 : currentIcon) == pixels));
            menu.Items.Add(sizeMenu);
            menu.Items.Add(Item("Freie Positionen zurücksetzen",
                () => ResetDesktopPositions(key)));
        }
        if (!computer && !network) menu.Items.Add(PasteItem(folder));
        // Clearing the saved order for this section lets the next Reload list entries without a
        // saved order.
        if (!computer && !network)
            menu.Items.Add(Item("Standardreihenfolge der Einträge wiederherstellen", () =>
            {
                ItemOrder(key).Clear(); Reload(); app.Save();
            }));
        else if (computer)
            menu.Items.Add(Item("Standardreihenfolge der Laufwerke wiederherstellen", () =>
            {
                Model.Sections.First(s => s.Folder == folder).DriveOrder.Clear();
                Reload(); app.Save();
            }));
        // Hidden entries are kept in one list for the whole bar, so restoring them here brings
        // back hidden entries from every section.
        if (!computer && !network && Model.HiddenEntries.Count > 0)
            menu.Items.Add(Item("Entfernte Einträge wieder anzeigen", RestoreEntries));
        menu.Items.Add(Item((computer || network) ? "Schriftgröße einstellen …"
            : "Symbol- und Schriftgröße einstellen …",
            () => ShowAppearance(key, computer || network)));
        // Fill and fit are only offered when the menu was opened from the band itself, because
        // they need the band instance.
        if (anchor is FolderBand resizableBand)
            menu.Items.Add(Item(Vertical ? "Bereich bis unten aufziehen" : "Bereich bis zum Ende aufziehen",
                () => FillSection(resizableBand)));
        if (anchor is FolderBand fitBand)
            menu.Items.Add(Item("Bereich an Inhalt anpassen", fitBand.FitContent));
        menu.Items.Add(Item("Ordnerbereich hinzufügen …", ChooseSection));
        menu.Items.Add(Item("Arbeitsplatz mit Speicheranzeige hinzufügen", AddComputerSection));
        menu.Items.Add(Item("Netzwerk als eigene Kategorie hinzufügen", AddNetworkSection));
        // Removing a section restarts the watchers so its folder is no longer watched. The folder
        // itself stays on disk.
        if (!primary)
            menu.Items.Add(Item("Bereich aus dieser Leiste entfernen", () =>
            {
                Model.Sections.RemoveAll(s => s.Folder == folder); StartWatcher(); Reload(); app.Save();
            }));
        menu.IsOpen = true;
    }

    /// <summary>Extends this band to the end of the band viewport.</summary>
    internal void FillSection(FolderBand band)
    {
        if (bandViewport is null) return;
        var origin = band.TranslatePoint(new(), bandViewport);
        var remaining = Vertical
            ? bandViewport.ActualHeight - origin.Y - band.HeaderHeight - 12
            : bandViewport.ActualWidth - origin.X - 12;
        // The remaining space is clamped at zero. The 12 DIPs leave a margin at the end of the
        // viewport.
        band.ExpandTo(Math.Max(0, remaining));
    }
    /// <summary>
    /// Resolves the heading: a configured title first, then fixed names for the two dashboard
    /// sections, then the folder name. A drive root such as "C:\" has an empty name, so the folder
    /// string itself is returned.
    /// </summary>
    internal string SectionTitle(string key)
    {
        bool primary = key == BarSettings.PrimarySection;
        var section =
            primary ? null : Model.Sections.First(
                s => string.Equals(s.Folder, key, StringComparison.OrdinalIgnoreCase));
        string folder = primary
            ? Model.Folder
            : section!.Folder;
        string? configuredTitle = primary ? Model.RootTitle : section!.Title;
        if (!string.IsNullOrWhiteSpace(configuredTitle)) return configuredTitle;
        if (folder == BarSettings.ComputerSection) return "Arbeitsplatz";
        if (folder == BarSettings.NetworkSection) return "Netzwerk";
        var name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
        return string.IsNullOrEmpty(name) ? folder : name;
    }

    /// <summary>
    /// Stores the normalised title on the root or matching section, then rebuilds the whole layout
    /// and saves.
    /// </summary>
    internal void SetSectionTitle(string key, string title)
    {
        title = BarSettings.NormalizeTitle(title);
        if (key == BarSettings.PrimarySection) Model.RootTitle = title;
        else
            Model.Sections.First(s => string.Equals(
                s.Folder, key, StringComparison.OrdinalIgnoreCase)).Title = title;
        Rebuild();
        app.Save();
    }

    /// <summary>
    /// Opens the rename dialog. After it closes, the auto-hide countdown restarts, so the bar does
    /// not collapse right away.
    /// </summary>
    void ShowRename(string key)
    {
        new RenameSectionWindow(SectionTitle(key), value => SetSectionTitle(key, value)) { Owner = this }
            .ShowDialog();
        lastInside = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks the edition limit before the dialog opens. The dialog callback returns null on
    /// success, or the error text for the listed exception types so the dialog can show it. Other
    /// exceptions propagate.
    /// </summary>
    void ShowCreateCategory()
    {
        if (!EditionPolicy.CanAddFolder(Model.OrderedSectionKeys(), app.IsPro))
        { app.ShowActivation(); return; }
        new CategoryEditorWindow(create: true, "", "folder",
                (name, icon) =>
                {
                    try { CreateCategory(name, icon); return null; }
                    catch (Exception ex) when (ex is ArgumentException or IOException
                        or UnauthorizedAccessException or InvalidOperationException) { return ex.Message; }
                }, null, false)
        { Owner = this }.ShowDialog();
        lastInside = DateTime.UtcNow;
    }

    /// <summary>
    /// Creates a new category folder under the given root or the application directory and adds it
    /// as a section with a title and heading icon. It returns the created folder path.
    /// </summary>
    internal string CreateCategory(string name, string? icon, string? installationRoot = null)
    {
        // Both the limit and the icon are checked before the folder is created on disk.
        if (!EditionPolicy.CanAddFolder(Model.OrderedSectionKeys(), app.IsPro))
            throw new InvalidOperationException(
                "Die Anzahl der Ordnerbereiche für diese Edition ist erreicht.");
        if (icon is not null && CategoryIcons.Normalize(icon) is null)
            throw new ArgumentException("Bitte ein verfügbares Symbol auswählen.");
        var folder = CategoryFolders.Create(
            installationRoot ?? AppContext.BaseDirectory, name);
        // New categories start 120 DIPs long and open to 220 when expanded.
        Model.Sections.Add(new()
        {
            Folder = folder,
            Title = CategoryFolders.ValidateName(name),
            HeadingIcon = icon,
            Extent = 120,
            ExpandedExtent = 220
        });
        StartWatcher();
        Reload();
        app.Save();
        return folder;
    }

    /// <summary>
    /// Changes only the title and heading icon. A null icon is accepted and clears the icon, while
    /// an unknown icon name throws before anything changes.
    /// </summary>
    internal void SetCategoryAppearance(string key, string title, string? icon)
    {
        if (icon is not null && CategoryIcons.Normalize(icon) is null)
            throw new ArgumentException("Unbekanntes Kategoriesymbol.");
        if (key == BarSettings.PrimarySection)
        {
            Model.RootTitle = BarSettings.NormalizeTitle(title);
            Model.RootHeadingIcon = icon;
        }
        else
        {
            var section = Model.Sections.First(
                s => s.Folder.Equals(key, StringComparison.OrdinalIgnoreCase));
            section.Title = BarSettings.NormalizeTitle(title);
            section.HeadingIcon = icon;
        }
        Rebuild();
        app.Save();
    }

    /// <summary>
    /// Opens the category editor with the current title and icon. A folder starting with "::" marks
    /// a virtual section to the editor.
    /// </summary>
    void ShowCategoryAppearance(string key)
    {
        var currentIcon = key == BarSettings.PrimarySection
            ? Model.RootHeadingIcon
            : Model.Sections.First(s => s.Folder == key).HeadingIcon;
        var folder = key == BarSettings.PrimarySection ? Model.Folder : key;
        new CategoryEditorWindow(create: false, SectionTitle(key), currentIcon,
                (name, selected) =>
                {
                    try { ApplyCategoryEdit(key, name, selected); return null; }
                    catch (Exception ex) when (ex is ArgumentException or IOException
                        or UnauthorizedAccessException or InvalidOperationException) { return ex.Message; }
                }, folder, folder.StartsWith("::", StringComparison.Ordinal))
        { Owner = this }.ShowDialog();
        lastInside = DateTime.UtcNow;
    }

    /// <summary>Applies a category edit, renaming its folder when the title changes.</summary>
    internal void ApplyCategoryEdit(string key, string title, string? icon)
    {
        if (icon is not null && CategoryIcons.Normalize(icon) is null)
            throw new ArgumentException("Unbekanntes Kategoriesymbol.");
        var folder = key == BarSettings.PrimarySection ? Model.Folder : key;
        // Virtual sections and titles that have not changed only update their appearance. A
        // changed title on a real folder is passed to the app to rename it.
        if (folder.StartsWith("::", StringComparison.Ordinal)
            || title.Trim() == SectionTitle(key))
            SetCategoryAppearance(key, title, icon);
        else
            app.RenameCategory(this, key, title, icon);
    }

    /// <summary>
    /// Shows only the entries hidden in the band's overflow when there are any. Otherwise it shows
    /// the full folder.
    /// </summary>
    void OpenOverflowMenu(string folder, FrameworkElement anchor, IReadOnlyList<string> hidden)
    {
        var menu = NewMenu(anchor);
        FillMenu(menu.Items, folder, hidden.Count > 0 ? hidden : null);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Adds a separator and one item per drive, showing free and total space for ready drives.
    /// Drives that are not ready are shown disabled with their unavailable text.
    /// </summary>
    static void FillDriveItems(ItemCollection items, IEnumerable<DriveSnapshot> drives)
    {
        items.Add(new Separator());
        foreach (var drive in drives)
        {
            var item = Item(drive.Root.TrimEnd('\\') + (drive.Ready
                    ? " · " + DriveDashboard.FormatBytes(drive.Free) + " frei / "
                        + DriveDashboard.FormatBytes(drive.Total)
                    : " · " + drive.UnavailableText),
                () => ShellItems.Open(drive.Root));
            item.IsEnabled = drive.Ready;
            item.Icon = new Image { Source = ShellItems.Icon(drive.Root, 16), Width = 18, Height = 18 };
            items.Add(item);
        }
    }

    /// <summary>
    /// Lists every visible section as a submenu. Each submenu holds a disabled loading item so it
    /// shows an arrow, and is filled only when opened.
    /// </summary>
    void ShowAllSections()
    {
        var menu = NewMenu();
        foreach (var key in VisibleSectionKeys)
        {
            var folder = key == BarSettings.PrimarySection
                ? Model.Folder
                : Model.Sections.First(
                    s => string.Equals(s.Folder, key, StringComparison.OrdinalIgnoreCase)).Folder;
            var entry = new MenuItem { Header = SectionTitle(key) };
            string? sectionIcon = key == BarSettings.PrimarySection
                ? Model.RootHeadingIcon
                : Model.Sections.First(s => s.Folder == key).HeadingIcon;
            if (CategoryIcons.Normalize(sectionIcon) is not null)
                entry.Icon = CategoryIcons.Create(sectionIcon, (Brush)FindResource("Ink"), 18);
            entry.Items.Add(new MenuItem { Header = "Laden …", IsEnabled = false });
            entry.SubmenuOpened += (_, e) =>
            {
                if (e.Source != entry) return;
                // The network and computer submenus reuse the live dashboard of the matching band
                // when there is one. Without it, the network submenu only offers the system view,
                // and the computer submenu only offers the Explorer item.
                if (folder == BarSettings.NetworkSection)
                {
                    entry.Items.Clear();
                    FillNetworkItems(entry.Items, entries.Children.OfType<FolderBand>()
                        .FirstOrDefault(b => b.SectionKey == key)?.Network);
                }
                else if (folder != BarSettings.ComputerSection)
                    FillMenu(entry.Items, folder);
                else
                {
                    entry.Items.Clear();
                    entry.Items.Add(Item("Arbeitsplatz im Explorer öffnen ↗", ShellItems.OpenComputer));
                    var dashboard = entries.Children.OfType<FolderBand>()
                        .FirstOrDefault(b => b.SectionKey == key)?.Dashboard;
                    if (dashboard is not null) FillDriveItems(entry.Items, dashboard.Snapshot);
                }
            };
            menu.Items.Add(entry);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Clamps both sizes through BarSettings before storing them on the root or the matching
    /// section, then reloads and saves.
    /// </summary>
    internal void SetSectionAppearance(string key, int iconSize, int fontSize)
    {
        iconSize = BarSettings.ClampIconSize(iconSize);
        fontSize = BarSettings.ClampFontSize(fontSize);
        if (key == BarSettings.PrimarySection) { Model.RootIconSize = iconSize; Model.RootFontSize = fontSize; }
        else
        {
            var s = Model.Sections.First(section =>
                section.Folder == key);
            s.IconSize = iconSize;
            s.FontSize = fontSize;
        }
        Reload();
        app.Save();
    }

    /// <summary>
    /// Resolves an automatic icon size the same way AddBand does, so the dialog starts from the
    /// size actually shown.
    /// </summary>
    void ShowAppearance(string key, bool computer)
    {
        bool primary = key == BarSettings.PrimarySection;
        var section = primary ? null
            : Model.Sections.First(s => s.Folder == key);
        var display = primary ? Model.RootDisplay : section!.Display;
        bool labelsBelow = display is EntryDisplay.IconsWithTextBelow or EntryDisplay.Desktop;
        bool displayedLabels = labelsBelow || display == EntryDisplay.SmallIconsWithText
            || (display == EntryDisplay.Default && Model.ShowLabels);
        var iconSize = primary ? Model.RootIconSize : section!.IconSize;
        var fontSize = primary ? Model.RootFontSize : section!.FontSize;
        new AppearanceWindow(computer, iconSize == 0 ? labelsBelow ? 32
                : displayedLabels ? 16 : 24 : iconSize, fontSize, (chosenIcon, chosenFont) =>
            SetSectionAppearance(key, chosenIcon, chosenFont)) { Owner = this }.ShowDialog();
        lastInside = DateTime.UtcNow;
    }

    /// <summary>
    /// Stores the display mode for the root or the section matched without case, then reloads the
    /// bands.
    /// </summary>
    internal void SetSectionDisplay(string key, EntryDisplay display)
    {
        if (key == BarSettings.PrimarySection) Model.RootDisplay = display;
        else Model.Sections.First(s => string.Equals(
            s.Folder, key, StringComparison.OrdinalIgnoreCase)).Display = display;
        Reload();
        app.Save();
    }

    /// <summary>
    /// Returns the live list from the model, so clearing or filling it changes the saved order
    /// directly.
    /// </summary>
    List<string> ItemOrder(string key) => key == BarSettings.PrimarySection
        ? Model.RootItemOrder
        : Model.Sections.First(s => string.Equals(s.Folder, key, StringComparison.OrdinalIgnoreCase)).ItemOrder;

    /// <summary>
    /// Returns the live dictionary from the model, so changes to it are saved with the next
    /// app.Save.
    /// </summary>
    Dictionary<string, DesktopPosition> DesktopPositions(string key) => key == BarSettings.PrimarySection
        ? Model.RootDesktopPositions
        : Model.Sections.First(s => string.Equals(s.Folder, key, StringComparison.OrdinalIgnoreCase))
            .DesktopPositions;

    /// <summary>
    /// Clears all free desktop positions of the section, so its entries fall back to automatic
    /// placement on reload.
    /// </summary>
    internal void ResetDesktopPositions(string key)
    {
        DesktopPositions(key).Clear();
        Reload();
        app.Save();
    }

    /// <summary>
    /// Saves and refreshes the band only when the band's desktop layout accepts the move. It
    /// returns whether the move happened.
    /// </summary>
    internal bool PlaceDesktopEntries(FolderBand band, IReadOnlyList<string> paths,
        string path, Point topLeft)
    {
        // Nothing is saved when the desktop move is rejected or when the band has no desktop
        // layout.
        if (band.Desktop?.Move(paths, path, topLeft, band.DesktopViewport) != true)
            return false;
        app.Save();
        band.RefreshForCapture();
        return true;
    }

    /// <summary>
    /// Maps a folder to its section key: the primary marker for the main folder, the section's
    /// stored folder for a section, or null when the folder belongs to no section of this bar.
    /// </summary>
    string? KeyForFolder(string folder)
    {
        if (string.Equals(Model.Folder, folder, StringComparison.OrdinalIgnoreCase)) return BarSettings.PrimarySection;
        return Model.Sections.FirstOrDefault(s => string.Equals(s.Folder, folder, StringComparison.OrdinalIgnoreCase))?.Folder;
    }

    /// <summary>
    /// Lists a folder's entries without the bar's hidden paths, compared without case, then applies
    /// the section's saved order when the folder is a section.
    /// </summary>
    internal IReadOnlyList<string> ReadOrderedEntries(string folder, string? key = null)
    {
        var hidden = Model.HiddenEntries.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var paths = ShellItems.Read(folder).Where(p => !hidden.Contains(p)).ToList();
        key ??= KeyForFolder(folder);
        // A folder that is not a section of this bar keeps the order in which it was read.
        return key is null ? paths : EntryOrdering.Apply(paths, ItemOrder(key));
    }

    /// <summary>
    /// Computes the new order from the currently shown entries and stores the whole resulting list
    /// as the section's saved order, not just the moved entry.
    /// </summary>
    internal bool MoveEntry(string key, string path, int insertionSlot)
    {
        var folder = key == BarSettings.PrimarySection ? Model.Folder
            : Model.Sections.First(s => string.Equals(s.Folder, key, StringComparison.OrdinalIgnoreCase)).Folder;
        // A null result means the move changed nothing. In that case the saved order is left as it
        // is.
        var order = EntryOrdering.Move(ReadOrderedEntries(folder, key), path, insertionSlot);
        if (order is null) return false;
        var target = ItemOrder(key);
        target.Clear();
        target.AddRange(order);
        Reload();
        app.Save();
        return true;
    }

    /// <summary>
    /// Adds the path to the bar-wide hidden list at most once, ignoring case, then reloads and
    /// saves.
    /// </summary>
    internal void HideEntry(string path)
    {
        openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        if (!Model.HiddenEntries.Contains(path, StringComparer.OrdinalIgnoreCase))
            Model.HiddenEntries.Add(path);
        Reload();
        app.Save();
    }

    internal void RestoreEntries()
    {
        openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        Model.HiddenEntries.Clear();
        Reload();
        app.Save();
    }

    bool IsEntryDrag(DragEventArgs e)
    {
        if (movingEntryBand is null || movingEntryPath is null) return false;
        // A drag counts as this window's own only when its token matches. Data from another bar or
        // process with the same format name is refused.
        return e.Data.GetData(EntryDragFormat) is string token && token == reorderToken;
    }

    /// <summary>
    /// Runs a blocking drag for an entry from a band button or a folder menu item. A menu is left
    /// open when the drag started in it, so its items can serve as drop targets.
    /// </summary>
    void BeginEntryReorder(FrameworkElement source, string key, string path,
        Point? down = null)
    {
        var band = entries.Children.OfType<FolderBand>().FirstOrDefault(b => b.SectionKey == key);
        if (band is null) return;
        if (source is not MenuItem) openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        movingEntryBand = band;
        movingEntryPath = path;
        source.Opacity = 0.55;
        // Free positioning applies only when the drag started from a band button with a down
        // point, and only in desktop display mode.
        movingDesktopEntry = down.HasValue && band.Desktop is not null;
        // Dragging a selected entry moves the whole selection, while an unselected entry moves
        // alone, assuming CopyPaths includes the path.
        movingEntryPaths = band.Selection?.CopyPaths(path) ?? new[] { path };
        movingEntryOffset = down ?? default;
        if (movingDesktopEntry)
        {
            var origin = band.Desktop!.BoundsFor(path);
            if (origin is { } bounds)
                movingEntryOffset += source.TranslatePoint(new(), band.Desktop) - bounds.TopLeft;
        }
        // DoDragDrop blocks until the drop ends. The finally block always resets the drag state,
        // even if the drag throws.
        try
        {
            DragDrop.DoDragDrop(source, new DataObject(EntryDragFormat, reorderToken), DragDropEffects.Move);
        }
        finally
        {
            source.Opacity = 1;
            movingEntryBand = null;
            movingEntryPath = null;
            movingDesktopEntry = false;
            movingEntryPaths = Array.Empty<string>();
            entryMenuHover.Stop();
            reorderOverlay.Children.Clear();
            lastInside = DateTime.UtcNow;
        }
    }
    /// <summary>
    /// Handles every drag with the entry format, so such data is never treated as a file drop. The
    /// overlay is cleared on each event and redrawn only for a valid target.
    /// </summary>
    void PreviewEntryDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(EntryDragFormat)) return;
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        reorderOverlay.Children.Clear();
        if (!IsEntryDrag(e)) return;
        var band = movingEntryBand!;
        var point = e.GetPosition(band);
        if (movingDesktopEntry)
        {
            entryMenuHover.Stop();
            // No target and no preview are shown while the pointer is outside the desktop area.
            if (band.DesktopPoint(point) is not { } desktopPoint) return;
            var topLeft = new Point(desktopPoint.X - movingEntryOffset.X,
                desktopPoint.Y - movingEntryOffset.Y);
            // A null delta means the desktop layout rejects this position, so the effect stays
            // None.
            if (band.Desktop!.MoveDelta(movingEntryPaths, movingEntryPath!, topLeft,
                band.DesktopViewport) is not { } delta) return;
            e.Effects = DragDropEffects.Move;
            // Each moved entry is previewed as a translucent outline at its position shifted by
            // the delta.
            foreach (var moved in movingEntryPaths)
            {
                if (band.Desktop.BoundsFor(moved) is not { } bounds) continue;
                var overlayPoint = band.Desktop.TranslatePoint(bounds.TopLeft + delta, reorderOverlay);
                reorderOverlay.Children.Add(new Border
                {
                    BorderBrush = (Brush)FindResource("Accent"),
                    BorderThickness = new(1),
                    Background = new SolidColorBrush(Color.FromArgb(40, 100, 170, 255)),
                    Width = bounds.Width,
                    Height = bounds.Height,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new(overlayPoint.X, overlayPoint.Y, 0, 0),
                    CornerRadius = new(3)
                });
            }
            return;
        }
        if (band.IsOverOverflow(point))
        {
            e.Effects = DragDropEffects.Move;
            // Hovering over the overflow button for 350 ms opens the overflow list, so that an
            // entry can be dropped into it.
            if (!entryMenuHover.IsEnabled) entryMenuHover.Start();
            return;
        }
        entryMenuHover.Stop();
        // A null insertion means no valid slot under the pointer, so nothing is drawn.
        var insertion = band.EntryInsertion(point);
        if (insertion is null) return;
        e.Effects = DragDropEffects.Move;
        var rect = insertion.Value.Bounds;
        var origin = band.TranslatePoint(rect.TopLeft, reorderOverlay);
        // Clears any clip left by a section drag, so entry indicators are not cut to the band
        // viewport.
        reorderOverlay.Clip = null;
        reorderOverlay.Children.Add(new Border
        {
            Background = (Brush)FindResource("Accent"),
            Width = rect.Width,
            Height = rect.Height,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(origin.X, origin.Y, 0, 0),
            CornerRadius = new(1.5)
        });
    }
    /// <summary>
    /// Completes an entry drag with a free placement or a reorder. Either way, the actual change is
    /// posted to the dispatcher.
    /// </summary>
    void PreviewEntryDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(EntryDragFormat)) return;
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (!IsEntryDrag(e)) return;
        if (movingDesktopEntry)
        {
            var band = movingEntryBand!;
            if (band.DesktopPoint(e.GetPosition(band)) is not { } desktopPoint) return;
            // The drag state is copied into locals, because BeginEntryReorder resets those fields
            // when the drag ends, possibly before the posted call runs.
            var paths = movingEntryPaths.ToArray();
            var path = movingEntryPath!;
            var topLeft = new Point(desktopPoint.X - movingEntryOffset.X,
                desktopPoint.Y - movingEntryOffset.Y);
            e.Effects = DragDropEffects.Move;
            // The move is posted, so that the band is not rebuilt while the drop event is still
            // being handled.
            Dispatcher.BeginInvoke(() => PlaceDesktopEntries(band, paths, path, topLeft));
            return;
        }
        var insertion = movingEntryBand!.EntryInsertion(e.GetPosition(movingEntryBand));
        if (insertion is null) return;
        e.Effects = DragDropEffects.Move;
        QueueEntryMove(movingEntryBand.SectionKey,
            movingEntryPath!, insertion.Value.Slot);
    }

    /// <summary>
    /// Posts the reorder so the bands are rebuilt after the drop has finished. It closes any open
    /// menu first and reports file access failures instead of throwing.
    /// </summary>
    void QueueEntryMove(string key, string path, int slot) =>
        Dispatcher.BeginInvoke(() =>
        {
            openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
            try { MoveEntry(key, path, slot); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                App.ShowError("Die Reihenfolge konnte nicht geändert werden.", ex);
            }
        });

    /// <summary>
    /// Makes a folder menu item draggable and a drop target for reordering. It returns null and
    /// does nothing when the folder is not a section of this bar, so clicks on such items are never
    /// suppressed.
    /// </summary>
    EntryDragGesture? EnableMenuEntryReorder(MenuItem item, string folder, string path)
    {
        var key = KeyForFolder(folder);
        if (key is null) return null;
        var gesture = new EntryDragGesture(item, () =>
            BeginEntryReorder(item, key, path));
        item.AllowDrop = true;
        item.PreviewDragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(EntryDragFormat)) return;
            e.Handled = true;
            // Items accept only this window's own entry drags, and only from the same section,
            // compared without case.
            e.Effects = IsEntryDrag(e) && string.Equals(movingEntryBand!.SectionKey, key,
                StringComparison.OrdinalIgnoreCase)
                ? DragDropEffects.Move
                : DragDropEffects.None;
        };
        item.PreviewDrop += (_, e) =>
        {
            if (!e.Data.GetDataPresent(EntryDragFormat)) return;
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            if (!IsEntryDrag(e) || !string.Equals(movingEntryBand!.SectionKey, key,
                StringComparison.OrdinalIgnoreCase)) return;
            // Dropping on a menu item inserts before it in the upper half of the item and after it
            // in the lower half.
            int insertion = ReadOrderedEntries(folder, key).ToList().FindIndex(
                p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            if (insertion < 0) return;
            // Used together with the lookup above, this makes the slot index count positions
            // between entries.
            if (e.GetPosition(item).Y >= item.ActualHeight / 2) insertion++;
            e.Effects = DragDropEffects.Move;
            QueueEntryMove(key, movingEntryPath!, insertion);
        };
        return gesture;
    }

    /// <summary>
    /// Runs a blocking drag for a whole band. The finally block restores opacity and clears the
    /// drag state even if the drag fails.
    /// </summary>
    void BeginSectionReorder(FolderBand band)
    {
        openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        movingBand = band;
        band.Opacity = 0.55;
        try
        {
            DragDrop.DoDragDrop(band,
                new DataObject(SectionDragFormat, reorderToken), DragDropEffects.Move);
        }
        finally
        {
            band.Opacity = 1;
            movingBand = null;
            reorderOverlay.Children.Clear();
            lastInside = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Accepts only a drag started by this window, while a band is being moved.
    /// </summary>
    bool IsSectionDrag(DragEventArgs e)
    {
        if (movingBand is null) return false;
        if (e.Data.GetData(SectionDragFormat) is not string token) return false;
        return token == reorderToken;
    }

    /// <summary>
    /// Computes the target slot and draws a 3-DIP line at it. For example, two vertical bands 200
    /// high starting at 0 and 200, with the pointer at 250, give slot 1, since 250 lies past the
    /// first midpoint at 100 but before the second at 300.
    /// </summary>
    void PreviewSectionDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(SectionDragFormat)) return;
        e.Handled = true;
        e.Effects = IsSectionDrag(e) ? DragDropEffects.Move : DragDropEffects.None;
        if (e.Effects == DragDropEffects.None) return;

        var point = e.GetPosition(entries);
        var bands = entries.Children.OfType<FolderBand>().ToArray();
        // The default slot is after the last band. Otherwise, the slot is the first band whose
        // midpoint lies beyond the pointer.
        insertionSlot = bands.Length;
        for (int i = 0; i < bands.Length; i++)
        {
            var origin = bands[i].TranslatePoint(new(), entries);
            if ((Vertical ? point.Y : point.X) < (Vertical
                ? origin.Y + bands[i].ActualHeight / 2
                : origin.X + bands[i].ActualWidth / 2)) { insertionSlot = i; break; }
        }

        // The indicator is placed at the start of the target band, or at the far end of the last
        // band. The drop check above guarantees that this window's own band exists, so bands is
        // not empty.
        var indicatorPoint = insertionSlot < bands.Length
            ? bands[insertionSlot].TranslatePoint(new(), layout)
            : bands[^1].TranslatePoint(Vertical
                ? new Point(0, bands[^1].ActualHeight)
                : new Point(bands[^1].ActualWidth, 0), layout);
        reorderOverlay.Children.Clear();
        // The overlay is clipped to the band viewport, so the indicator never draws over the
        // header or footer.
        if (bandViewport is not null)
        {
            var origin = bandViewport.TranslatePoint(new(), reorderOverlay);
            reorderOverlay.Clip = new RectangleGeometry(new(origin,
                new Size(bandViewport.ActualWidth, bandViewport.ActualHeight)));
        }
        reorderOverlay.Children.Add(new Border
        {
            Background = (Brush)FindResource("Accent"),
            Height = Vertical ? 3 : Math.Max(12, entries.ActualHeight),
            Width = Vertical ? Math.Max(12, entries.ActualWidth) : 3,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(indicatorPoint.X, indicatorPoint.Y, 0, 0),
            CornerRadius = new(1.5)
        });
    }

    /// <summary>
    /// The drop only moves the section when the model reports a change. The reload is posted so the
    /// dragged band is not removed while its drag is still being handled.
    /// </summary>
    void PreviewSectionDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(SectionDragFormat)) return;
        e.Handled = true;
        e.Effects = IsSectionDrag(e) ? DragDropEffects.Move : DragDropEffects.None;
        if (e.Effects == DragDropEffects.None) return;

        // The move is applied right away, but the reload is deferred until the drop event has
        // returned.
        var moved = Model.MoveSection(movingBand!.SectionKey, insertionSlot);
        Dispatcher.BeginInvoke(() =>
        {
            if (!moved) return;
            Reload();
            app.Save();
        });
    }

    /// <summary>F5 and the menu's refresh: fresh icons, rebuilt watchers (clearing their error), reloaded bands.</summary>
    void Refresh() { ShellItems.ClearIcons(); StartWatcher(); Reload(); }

    /// <summary>
    /// Rebuilds all watchers: one for the main folder and one for each real section folder. Every
    /// change event leads to one debounced reload.
    /// </summary>
    void StartWatcher()
    {
        // The error text is reset before the watchers are rebuilt. If a folder is still
        // unreachable, the catch below sets it again.
        folderWatchError = null;
        SuspendFolderUpdates();
        // Virtual sections whose keys start with "::" have no folder to watch. Duplicates are
        // removed without regard to case, so one folder never gets two watchers.
        var folders = new[] { Model.Folder }
            .Concat(Model.Sections.Select(s => s.Folder))
            .Where(f => !f.StartsWith("::", StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            try
            {
                // The constructor throws an ArgumentException for a directory that does not exist,
                // which the catch below handles.
                var watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                FileSystemEventHandler changed = (_, _) =>
                {
                    // Watcher events arrive on worker threads, so the timer is restarted through
                    // the dispatcher. Restarting it debounces a burst of changes into one reload
                    // 350 ms after the last event.
                    Dispatcher.BeginInvoke(() =>
                    {
                        refreshTimer.Stop();
                        refreshTimer.Start();
                    });
                };
                watcher.Created += changed;
                watcher.Deleted += changed;
                watcher.Changed += changed;
                // Renamed uses a different delegate type, so it is adapted to the shared handler.
                watcher.Renamed += (_, e) => changed(watcher, e);
                watcher.Error += (_, _) => Dispatcher.BeginInvoke(() =>
                {
                    folderWatchError = "Ordnerüberwachung unterbrochen · F5 zum Aktualisieren";
                    UpdateClock();
                });
                watchers.Add(watcher);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                // A folder that cannot be watched does not stop the other watchers. The problem
                // only shows in the clock tooltip.
                folderWatchError = "Ordner nicht erreichbar · F5 zum Aktualisieren";
                UpdateClock();
            }
        }
    }

    /// <summary>
    /// Stops any pending reload and disposes of every watcher. ResumeFolderUpdates undoes it by
    /// starting watchers and rebuilding.
    /// </summary>
    internal void SuspendFolderUpdates()
    {
        refreshTimer.Stop();
        foreach (var watcher in watchers) watcher.Dispose();
        watchers.Clear();
    }

    /// <summary>
    /// Starts the watchers again and rebuilds the layout, so changes made while updates were
    /// suspended are shown.
    /// </summary>
    internal void ResumeFolderUpdates()
    {
        StartWatcher();
        Rebuild();
    }

    /// <summary>
    /// Closes the previous menu and creates a new skinned one that opens away from the docked edge.
    /// For example, a bar docked right opens menus to its left.
    /// </summary>
    ContextMenu NewMenu(FrameworkElement? anchor = null)
    {
        openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        var menu = new ContextMenu
        {
            PlacementTarget = anchor ?? this,
            Placement = Vertical
                ? (Model.Edge == DockEdge.Right ? System.Windows.Controls.Primitives.PlacementMode.Left
                    : System.Windows.Controls.Primitives.PlacementMode.Right)
                : (Model.Edge == DockEdge.Bottom ? System.Windows.Controls.Primitives.PlacementMode.Top
                    : System.Windows.Controls.Primitives.PlacementMode.Bottom)
        };
        SkinCatalog.Apply(menu.Resources, EffectiveSkin);
        // Closing a menu restarts the auto-hide delay.
        menu.Closed += (_, _) => lastInside = DateTime.UtcNow;
        openMenu = menu;
        return menu;
    }
    /// <summary>
    /// A null check argument makes a plain item, while true or false makes a checkable item in that
    /// state. The click is marked handled so it does not bubble to enclosing items.
    /// </summary>
    static MenuItem Item(string label, Action action, bool? check = null)
    {
        var item = new MenuItem { Header = label, IsCheckable = check is not null, IsChecked = check == true };
        item.Click += (_, e) => { action(); e.Handled = true; };
        return item;
    }

    /// <summary>
    /// Opens a folder's contents as a menu. Ctrl+V while it is open closes it and pastes into that
    /// folder.
    /// </summary>
    void OpenFolderMenu(string folder, FrameworkElement anchor)
    {
        var menu = NewMenu(anchor);
        FillMenu(menu.Items, folder);
        menu.KeyDown += (_, e) =>
        {
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
            {
                menu.IsOpen = false;
                PasteInto(folder);
                e.Handled = true;
            }
        };
        menu.IsOpen = true;
    }

    /// <summary>
    /// Replaces the items with open, paste, a separator and one item per entry. Failures reading
    /// the folder become one disabled item with the error in its tooltip.
    /// </summary>
    void FillMenu(ItemCollection items, string folder, IReadOnlyList<string>? pathsOverride = null)
    {
        items.Clear();
        items.Add(Item("Im Explorer öffnen ↗", () => ShellItems.Open(folder)));
        items.Add(PasteItem(folder));
        items.Add(new Separator());
        try
        {
            var paths = pathsOverride ?? ReadOrderedEntries(folder);
            foreach (var path in paths)
            {
                var child = ShellItems.MenuFolder(path);
                var item = new MenuItem
                {
                    Header = ShellItems.Label(path),
                    ToolTip = path,
                    Icon = new Image { Source = ShellItems.Icon(path, 16), Width = 18, Height = 18 }
                };
                // The menu icon first comes at 16 pixels and is then replaced by one at 18 DIPs
                // times the DPI scale, when available.
                var menuIcon = (Image)item.Icon;
                menuIcon.Loaded += async (_, _) =>
                {
                    var high = await ShellItems.IconAsync(path,
                        (int)Math.Ceiling(18 * VisualTreeHelper.GetDpi(menuIcon).DpiScaleX));
                    if (high is not null) menuIcon.Source = high;
                };
                // The handler also receives events already marked handled, because menu items may
                // handle the right-click themselves.
                item.AddHandler(UIElement.MouseRightButtonUpEvent,
                    new MouseButtonEventHandler((_, e) =>
                    {
                        // A nested menu's context must remain under its own item.
                        var source = e.OriginalSource as DependencyObject;
                        // Climbing to the nearest MenuItem lets a right-click that bubbles up from
                        // a nested item be ignored here.
                        while (source is not null && source is not MenuItem)
                            source = source is Visual ? VisualTreeHelper.GetParent(source)
                                : LogicalTreeHelper.GetParent(source);
                        if (!ReferenceEquals(source, item)) return;
                        // The entry menu is anchored at the window. NewMenu closes the folder menu
                        // it came from.
                        ShowEntryMenu(path, child, folder, this);
                        e.Handled = true;
                    }), true);
                var gesture = EnableMenuEntryReorder(item, folder, path);
                // Ctrl+C copies the entry. Ctrl+V pastes into the entry when it is a folder, and
                // into the listed folder otherwise.
                item.KeyDown += (_, e) =>
                {
                    if (Keyboard.Modifiers != ModifierKeys.Control) return;
                    if (e.Key == Key.C)
                    {
                        FileCopy.ToClipboard(path);
                        e.Handled = true;
                    }
                    if (e.Key == Key.V)
                    {
                        if (openMenu is not null) openMenu.IsOpen = false;
                        PasteInto(child ?? folder);
                        e.Handled = true;
                    }
                };
                if (child is not null)
                {
                    item.Items.Add(new MenuItem { Header = "Laden …", IsEnabled = false });
                    item.SubmenuOpened += (_, e) =>
                    {
                        // Submenus are filled only when opened. Events bubbling up from deeper
                        // submenus are ignored.
                        if (e.Source == item) FillMenu(item.Items, child);
                    };
                }
                else item.Click += (_, e) =>
                {
                    if (gesture?.SuppressClick != true) ShellItems.Open(path);
                    e.Handled = true;
                };
                items.Add(item);
            }
            if (paths.Count == 0)
                items.Add(new MenuItem { Header = "Dieser Ordner ist noch leer", IsEnabled = false });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            items.Add(new MenuItem { Header = "Ordner nicht erreichbar", ToolTip = ex.Message, IsEnabled = false });
        }
    }

    /// <summary>
    /// Builds the menu for one entry. The folder argument is non-null for folder entries and
    /// enables paste and the section and bar items. Copy covers the whole selection of the band
    /// that contains the anchor.
    /// </summary>
    void ShowEntryMenu(string path, string? folder, string parentFolder, FrameworkElement anchor)
    {
        var menu = NewMenu(anchor);
        menu.Items.Add(Item("Öffnen", () => ShellItems.Open(folder ?? path)));
        bool shortcut = Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".url", StringComparison.OrdinalIgnoreCase);
        var selection = entries.Children.OfType<FolderBand>()
            .FirstOrDefault(
                b => b.IsAncestorOf(anchor))?.Selection;
        // From a folder menu, the anchor is the window, so no band contains it and only the single
        // path is copied.
        var paths = selection?.CopyPaths(path) ?? new[] { path };
        var copyEntry = Item(paths.Count > 1
            ? $"{paths.Count} Einträge kopieren"
            : shortcut ? "Verknüpfung kopieren" : "Kopieren",
            () => FileCopy.ToClipboard(paths));
        copyEntry.InputGestureText = "Strg+C";
        menu.Items.Add(copyEntry);
        if (folder is not null) menu.Items.Add(PasteItem(folder));
        // Shortcuts whose target can be read get an extra item that copies the target.
        var copyTarget = ShellItems.ShortcutTarget(path);
        if (copyTarget is not null)
        {
            var copyShortcutTarget = Item("Ziel kopieren", () => FileCopy.ToClipboard(copyTarget));
            copyShortcutTarget.ToolTip = copyTarget;
            menu.Items.Add(copyShortcutTarget);
        }
        menu.Items.Add(Item("Im Menüordner anzeigen", () => ShellItems.Open(parentFolder)));
        menu.Items.Add(Item("Aus der Leiste entfernen", () => HideEntry(path)));
        if (folder is not null)
        {
            menu.Items.Add(Item("Als Ordnerbereich in dieser Leiste hinzufügen", () => AddSection(folder)));
            menu.Items.Add(Item("Als eigene Leiste anheften",
                () => app.AddBar(folder)));
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Whether the paste item is enabled is decided once, from the clipboard when the menu is
    /// built.
    /// </summary>
    MenuItem PasteItem(string folder)
    {
        var item = Item("Einfügen", () => PasteInto(folder));
        item.InputGestureText = "Strg+V";
        item.IsEnabled = FileCopy.CanPaste();
        item.ToolTip = "Dateien und Ordner hierher kopieren: " + folder;
        return item;
    }
    /// <summary>
    /// Offers copying the band's current selection, paste, select all, and opening the folder.
    /// </summary>
    void ShowFolderContentMenu(string folder, FolderBand band, FrameworkElement anchor)
    {
        var menu = NewMenu(anchor);
        var selected = band.Selection?.Paths ?? Array.Empty<string>();
        if (selected.Count > 0)
            menu.Items.Add(Item($"{selected.Count} Einträge kopieren",
                () => FileCopy.ToClipboard(selected)));
        menu.Items.Add(PasteItem(folder));
        menu.Items.Add(Item("Alles auswählen", () => band.Selection?.SelectAll()));
        menu.Items.Add(Item("Ordner im Explorer öffnen ↗", () => ShellItems.Open(folder)));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Copies clipboard files into the folder without blocking the UI. As an async void method, it
    /// catches every exception itself and shows an error instead.
    /// </summary>
    async void PasteInto(string folder)
    {
        // Only one paste runs at a time, and a second request is dropped. The counter also keeps
        // auto-hide from collapsing the bar while a paste is running.
        if (pendingFileOperations > 0) return;
        try
        {
            var paths = FileCopy.ClipboardPaths();
            if (paths.Length == 0) return;
            pendingFileOperations++;
            await FilePaste.CopyAsync(paths, folder,
                new WindowInteropHelper(this).Handle);
        }
        catch (Exception ex)
        {
            App.ShowError("Die Dateien konnten nicht vollständig eingefügt werden.", ex);
        }
        finally
        {
            // The finally block also runs on the early returns before the counter was increased.
            // The clamp keeps the counter from going below zero.
            pendingFileOperations = Math.Max(0, pendingFileOperations - 1);
            lastInside = DateTime.UtcNow;
            // Starting the debounce timer schedules a reload after the paste, whether or not the
            // watchers reported the new files.
            refreshTimer.Start();
        }
    }
    /// <summary>
    /// Builds the bar-wide options menu: skins, folders and sections, edge and screen, auto-hide,
    /// labels, size presets, refresh, screenshots and the app commands.
    /// </summary>
    public void ShowOptions()
    {
        var menu = NewMenu();
        menu.Items.Add(new MenuItem { Header = "RANDMENÜ", IsEnabled = false });
        var skins = new MenuItem { Header = "Skin für alle Leisten" };
        // The check mark follows the chosen skin id, not the effective skin the edition allows.
        foreach (var skin in SkinCatalog.All)
            skins.Items.Add(Item(skin.Name, () => SetSkin(skin.Id),
                Model.SkinId == skin.Id));
        skins.Items.Add(new Separator());
        skins.Items.Add(Item("Galerie mit Vorschau …", ShowSkins));
        menu.Items.Add(skins);
        menu.Items.Add(Item("Menüordner öffnen ↗", () => ShellItems.Open(Model.Folder)));
        menu.Items.Add(Item("Alle Bereiche und ihre Einträge", ShowAllSections));
        if (Model.HiddenEntries.Count > 0)
            menu.Items.Add(Item("Entfernte Einträge wieder anzeigen", RestoreEntries));
        // Switching the main folder restarts the watchers before Apply rebuilds, so the new folder
        // is watched from the first reload.
        menu.Items.Add(Item("Anderen Ordner verwenden …", () =>
        {
            var selected = App.PickFolder();
            if (selected is not null)
            {
                Model.Folder = selected;
                StartWatcher();
                Apply();
            }
        }));
        menu.Items.Add(Item("Ordnerbereich in dieser Leiste hinzufügen …", ChooseSection));
        menu.Items.Add(Item("Arbeitsplatz mit Speicheranzeige hinzufügen", AddComputerSection));
        menu.Items.Add(Item("Netzwerk als eigene Kategorie hinzufügen", AddNetworkSection));
        menu.Items.Add(Item("Weitere Ordnerleiste …", () => app.ChooseFolder()));
        menu.Items.Add(Item("Ordner an Bildschirmrand ziehen …", app.BeginAttach));
        menu.Items.Add(new Separator());
        var edge = new MenuItem { Header = "Bildschirmrand" };
        foreach (var e in Enum.GetValues<DockEdge>())
            edge.Items.Add(Item(EdgeLabel(e), () => { Model.Edge = e; Apply(); }, Model.Edge == e));
        menu.Items.Add(edge);
        var screen = new MenuItem { Header = "Bildschirm" };
        // The screen whose device name matches the dock's current screen is checked. Without a
        // dock, none is.
        foreach (var s in Forms.Screen.AllScreens)
            screen.Items.Add(Item(s.DeviceName + (s.Primary ? " · Hauptbildschirm" : ""),
                () => { Model.Monitor = s.DeviceName; Apply(); }, dock?.Screen.DeviceName == s.DeviceName));
        menu.Items.Add(screen);
        menu.Items.Add(Item("Automatisch ausblenden", () => { Model.AutoHide = !Model.AutoHide; Apply(); }, Model.AutoHide));
        menu.Items.Add(Item("Beschriftungen anzeigen", () => { Model.ShowLabels = !Model.ShowLabels; Apply(); }, Model.ShowLabels));
        var width = new MenuItem { Header = "Leistenbreite" };
        // Width presets are offered for every edge, and height presets only in the horizontal
        // layout.
        foreach (var px in new[] { 180, 240, 320 })
            width.Items.Add(Item(px + " px", () => { Model.Width = px; Apply(); }, Model.Width == px));
        menu.Items.Add(width);
        if (!Vertical)
        {
            var height = new MenuItem { Header = "Leistenhöhe" };
            foreach (var px in new[] { 140, 200, 280 })
                height.Items.Add(Item(px + " px", () => { Model.Height = px; Apply(); }, Model.Height == px));
            menu.Items.Add(height);
        }
        menu.Items.Add(Item("Aktualisieren · F5", Refresh));
        menu.Items.Add(Item("Leiste als Bild kopieren", () => ExportScreenshot(false)));
        menu.Items.Add(Item("Screenshot der Leiste speichern …", () => ExportScreenshot(true)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Anleitung und Einstellungen", app.ShowSettings));
        menu.Items.Add(Item("Diese Leiste schließen", () => app.RemoveBar(this)));
        menu.Items.Add(Item("Randmenü beenden", app.Quit));
        menu.IsOpen = true;
    }
    /// <summary>
    /// The skin is set through the app, which applies it to all bars, as the menu label says.
    /// </summary>
    internal void SetSkin(string id) => app.SetSkin(id);

    /// <summary>
    /// Opens the skin gallery in the Pro edition only. While it is open, the flag keeps auto-hide
    /// from collapsing the bar.
    /// </summary>
    public void ShowSkins()
    {
        if (!app.IsPro)
        {
            app.ShowActivation();
            return;
        }
        skinDialogOpen = true;
        try { new SkinPickerWindow(Model.SkinId, SetSkin) { Owner = this }.ShowDialog(); }
        finally { skinDialogOpen = false; lastInside = DateTime.UtcNow; }
    }
    static void SetDropEffect(DragEventArgs e)
    {
        // Link is preferred over Copy, because a file drop creates shortcuts.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? e.AllowedEffects.HasFlag(DragDropEffects.Link) ? DragDropEffects.Link
            : e.AllowedEffects.HasFlag(DragDropEffects.Copy) ? DragDropEffects.Copy
            : DragDropEffects.None
            : DragDropEffects.None;
        e.Handled = true;
    }
    /// <summary>
    /// Expands a collapsed bar when an external drag arrives and restarts the auto-hide countdown,
    /// so the user can drop onto it.
    /// </summary>
    void OnDragOver(object sender, DragEventArgs e)
    {
        dock?.SetCollapsed(false);
        layout.Visibility = Visibility.Visible;
        lastInside = DateTime.UtcNow;
        SetDropEffect(e);
    }
    /// <summary>
    /// A drop on the bar outside any band goes to the main folder, and dropped folders become
    /// sections.
    /// </summary>
    void OnDrop(object sender, DragEventArgs e) => AddDropped(e, Model.Folder, true);
    /// <summary>
    /// Processes every dropped path, then reloads once. An exception stops the remaining paths and
    /// shows one error message.
    /// </summary>
    void AddDropped(DragEventArgs e, string folder, bool foldersAsSections)
    {
        SetDropEffect(e);
        if (e.Effects == DragDropEffects.None || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        try
        {
            foreach (var path in paths)
            {
                // A folder dropped on the bar becomes a section. Files, and folders dropped on an
                // entry, become shortcuts.
                var section = foldersAsSections ? ShellItems.MenuFolder(path) : null;
                if (section is not null) AddSection(section);
                else ShellItems.AddShortcut(folder, path);
            }
            Reload();
        }
        catch (Exception ex) { App.ShowError("Verknüpfung konnte nicht angelegt werden.", ex); }
        e.Handled = true;
    }
    /// <summary>
    /// Runs every 150 ms. It collapses the bar when AutoHideDue says so and expands it when the
    /// pointer enters the collapsed bar. Nothing happens unless auto-hide is on and the bar is
    /// docked.
    /// </summary>
    void AutoHideTick()
    {
        if (!Model.AutoHide || dock is null) return;
        var input = readAutoHideInput();
        var point = input.Cursor;
        // The window rectangle is in screen pixels, matching the cursor position read above.
        Native.GetWindowRect(dock.Handle, out var rect);
        // Right and Bottom are exclusive, so a cursor on the pixel just past the window counts as
        // outside.
        bool inside = point.X >= rect.Left && point.X < rect.Right && point.Y >= rect.Top && point.Y < rect.Bottom;
        // An open menu only counts as inside while the pointer is over it.
        bool inMenu = openMenu?.IsOpen == true && openMenu.IsMouseOver;
        // The capture flag is passed only while the bar is expanded. A collapsed bar never arms
        // the screenshot hold and so is not kept open by it.
        if (AutoHideDue(inside, inMenu, input.MouseDown,
                !dock.Collapsed && input.ScreenshotToolActive, DateTime.UtcNow))
        {
            openMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
            layout.Visibility = Visibility.Hidden;
            dock.SetCollapsed(true);
        }
        else if (inside && dock.Collapsed)
        {
            layout.Visibility = Visibility.Visible;
            dock.SetCollapsed(false);
        }
    }

    /// <summary>
    /// Decides whether the bar should collapse and, as a side effect, refreshes lastInside and the
    /// screenshot hold. For example, with the pointer outside since time t, a check at t+900 ms
    /// returns false and one at t+1050 ms returns true.
    /// </summary>
    internal bool AutoHideDue(bool pointerInsideBar, bool pointerInsideMenu,
        bool mouseDown, bool capturing, DateTime now)
    {
        // A screenshot tool seen while the bar is expanded keeps it shown for one more second
        // after the tool goes away, so a capture in progress does not lose the bar between ticks.
        if (capturing) screenshotHoldUntil = now.AddSeconds(1);
        // Any of these states counts as the pointer still being inside: an open skin dialog, a
        // running paste, a held capture, a header or band or entry drag, an edge resize, or any
        // visible owned window. Each one refreshes lastInside, so the 950 ms countdown only starts
        // once all of them have ended.
        bool blocked = skinDialogOpen || pendingFileOperations > 0
            || IsMouseCaptureWithin && mouseDown || draggingHeader
            || movingBand is not null || movingEntryBand is not null || resizingEdge
            || OwnedWindows.Cast<Window>().Any(w => w.IsVisible);
        if (pointerInsideBar || pointerInsideMenu || now < screenshotHoldUntil || blocked)
        {
            lastInside = now;
            return false;
        }
        // The bar collapses only after the pointer has been outside for more than 950 ms. With the
        // 150 ms hide timer this takes about seven ticks of continuous absence.
        return (now - lastInside).TotalMilliseconds > 950;
    }

    /// <summary>
    /// Keeps the bar from auto-hiding for the next two seconds.
    /// </summary>
    internal void HoldForScreenshot() => screenshotHoldUntil = DateTime.UtcNow.AddSeconds(2);

    /// <summary>
    /// Expands and lays out the bar, refreshes each band for capture, and returns an image of the
    /// frame.
    /// </summary>
    internal System.Windows.Media.Imaging.BitmapSource CaptureScreenshot()
    {
        // The bar is held open for two seconds, so auto-hide does not collapse it during or just
        // after the capture.
        HoldForScreenshot();
        layout.Visibility = Visibility.Visible;
        dock?.SetCollapsed(false);
        // A layout pass is forced, so that the bar is expanded and measured before the frame is
        // captured.
        UpdateLayout();
        foreach (var band in entries.Children.OfType<FolderBand>())
            band.RefreshForCapture();
        return BarScreenshot.Capture(frame);
    }

    /// <summary>
    /// Copies the capture to the clipboard, or saves it as a PNG file whose default name contains
    /// the local date and time. Known failure types are reported in a message instead of being
    /// thrown.
    /// </summary>
    void ExportScreenshot(bool saveFile)
    {
        try
        {
            var image = CaptureScreenshot();
            if (!saveFile) { Clipboard.SetImage(image); return; }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Screenshot der Leiste speichern",
                Filter = "PNG-Bild (*.png)|*.png",
                DefaultExt = ".png",
                FileName = "Randmenue-Leiste-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png"
            };
            if (dialog.ShowDialog(this) == true) BarScreenshot.Save(image, dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        { App.ShowError("Der Screenshot konnte nicht erstellt werden. Bitte erneut versuchen.", ex); }
    }
}

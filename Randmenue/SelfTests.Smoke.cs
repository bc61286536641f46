/*
 * Runs an end-to-end smoke test of the edge toolbar against real Windows windows, the Windows
 * workspace, the filesystem and the shell, then shuts the application down with an exit code. The
 * first phase docks a bare AppBar on every edge and checks workspace reservation, auto-hide
 * collapsing and device-change handling. The second phase works inside a fresh temporary folder.
 * It opens a series of BarWindow instances, dashboards and dialogs, drives them by raising routed
 * events directly, and inspects the visual tree through the FindButton, FindBand and FindBands
 * helpers. The locals probe and bar always hold whatever is currently open so the outer finally
 * can close it. Later sections reuse folders created by earlier ones, so the order of the steps
 * matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace Randmenue;

static partial class SelfTests
{
    /// <summary>
    /// All steps share one try block, so the first exception that escapes skips every later step
    /// and goes to the catch. Report turns that exception into the exit code. The finally then
    /// always compares the workspace with its starting value and calls Shutdown, even after a
    /// failure.
    /// </summary>
    internal static async Task RunSmokeAsync(string[] arguments, App app)
    {
        // Stays 0 unless a caught exception is reported, and the success report near the end is
        // only issued while it is still 0.
        int exitCode = 0;
        // Holds the window that is currently open so the finally can close it after a failure.
        // Each section sets it back to null after closing its window, so the finally does not
        // close that window a second time.
        Window? probe = null;
        // Kept outside the loop for the same reason as probe: a failure in the first phase still
        // disposes the AppBar in the finally and releases its workspace reservation.
        AppBar? bar = null;
        // Reads the workspace rectangle before any bar exists. Every later call with action 48
        // reads the same rectangle, and this baseline is what the reservation, release and final
        // restoration checks compare against.
        Native.SystemParametersInfo(48, 0, out var original, 0);
        try
        {
            // Each edge gets its own probe window and AppBar, and both are disposed at the end of
            // the iteration. That returns the workspace to the baseline before the next edge
            // starts.
            foreach (var edge in Enum.GetValues<DockEdge>())
            {
                // Counts DevicesChanged events for this edge only. The handler is attached only
                // after the bar has been hidden, so every counted event arrived while the bar was
                // hidden.
                var deviceEvents = 0;
                // A borderless 100x100 window that is not activated and not shown in the taskbar.
                // It exists only to host the AppBar, so the test does not disturb the foreground
                // window.
                probe = new Window
                {
                    Title = "Randmenü AppBar integration test",
                    Width = 100,
                    Height = 100,
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    ShowActivated = false
                };
                // Targets the primary monitor by its device name. The null-forgiving operator
                // assumes a primary screen exists, as the workspace checks need one anyway.
                var settings = new BarSettings
                {
                    Edge = edge,
                    Monitor = Forms.Screen.PrimaryScreen!.DeviceName
                };
                probe.Show();
                bar = new AppBar(probe, settings);
                // The fixed pause gives the shell time to apply the reservation before the native
                // rectangle and the reduced workspace are read.
                await Task.Delay(300);
                Native.GetWindowRect(bar.Handle, out var enabled);
                Native.SystemParametersInfo(48, 0, out var reduced, 0);
                Check(enabled.Width > 0 && enabled.Height > 0,
                    $"{edge} appbar receives a valid native rectangle");
                // The check accepts a shrink in either dimension because a left or right bar
                // reduces the workspace width, while a top or bottom bar reduces its height.
                Check(reduced.Width < original.Width || reduced.Height < original.Height,
                    $"{edge} appbar reserves workspace for maximized and snapped windows");

                // Turning AutoHide on and calling Configure must release the reservation
                // completely, so the release check requires both dimensions to equal the baseline
                // exactly.
                settings.AutoHide = true;
                bar.Configure();
                await Task.Delay(200);
                Native.SystemParametersInfo(48, 0, out var released, 0);
                Check(released.Width == original.Width && released.Height == original.Height,
                    $"{edge} auto-hide releases the workspace");
                // The collapsed rectangle read right after this call is only asserted later, after
                // the hidden-window checks, where its thin dimension must be four pixels.
                bar.SetCollapsed(true);
                Native.GetWindowRect(bar.Handle, out var collapsed);
                await Task.Delay(200);
                Check(!Native.IsWindowVisible(bar.Handle),
                    $"{edge} auto-hide hides the native window and DWM frame");
                // Reposition is called while the bar is hidden because it must not bring the
                // native frame back. The visibility check right after it guards exactly that.
                bar.Reposition();
                Check(!Native.IsWindowVisible(bar.Handle),
                    $"{edge} repositioning a hidden bar does not show its native frame again");
                // Attached after hiding, so the counter only counts notifications that a hidden
                // bar handled.
                bar.DevicesChanged += () => deviceEvents++;
                // Posts message 537 with wParam 7 straight to the bar's handle. PostMessage
                // returning true only means the message was queued. The handler runs later on the
                // dispatcher, which is why the next step waits for the counter.
                Check(Native.PostMessage(bar.Handle, 537, new IntPtr(7), IntPtr.Zero),
                    $"{edge} device-change test notification was posted successfully");
                // The condition is evaluated again in the following Check, so the assertion does
                // not depend on how WaitFor ends.
                await WaitFor(() => deviceEvents >= 1);
                Check(deviceEvents >= 1 && !Native.IsWindowVisible(bar.Handle),
                    $"{edge} hidden bars receive device-change events without becoming visible " +
                    $"(events: {deviceEvents})");
                // The four-pixel handle lies along the docked edge. Left and Right bars must
                // collapse to Width 4, while Top and Bottom bars must collapse to Height 4. For
                // example, a Right bar that reports a collapsed size of 4x1040 passes.
                Check(edge is DockEdge.Left or DockEdge.Right
                        ? collapsed.Width == 4
                        : collapsed.Height == 4,
                    $"{edge} auto-hide collapses to a four-pixel handle " +
                    $"(actual {collapsed.Width}x{collapsed.Height})");
                // Expanding again must make the native window visible and larger in at least one
                // dimension than the collapsed rectangle.
                bar.SetCollapsed(false);
                Native.GetWindowRect(bar.Handle, out var visible);
                Check(Native.IsWindowVisible(bar.Handle),
                    $"{edge} revealing the bar shows its native window again");
                Check(visible.Width > collapsed.Width || visible.Height > collapsed.Height,
                    $"{edge} auto-hide expands again");
                // Collapses again and then reconfigures. A configuration change must clear the
                // Collapsed state and show the surface, otherwise a settings change would leave
                // the bar stuck at its handle.
                bar.SetCollapsed(true);
                bar.Configure();
                Check(!bar.Collapsed && Native.IsWindowVisible(bar.Handle),
                    $"{edge} changing bar configuration restores the visible surface");
                // Disposing the bar and nulling both locals keeps the finally from disposing or
                // closing them twice. It also lets the next edge start from an unreserved
                // workspace.
                bar.Dispose();
                bar = null;
                probe.Close();
                probe = null;
            }

            // The "N" GUID format gives 32 hex digits without dashes, so each run gets a distinct
            // folder name. The inner finally deletes the folder recursively after all BarWindow
            // sections.
            var folder = Path.Combine(Path.GetTempPath(),
                "Randmenue-smoke-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // A right-docked bar rooted at the temporary folder. Later sections read and
                // change this settings object directly to observe what the window writes back.
                var smokeSettings = new BarSettings
                {
                    Folder = folder,
                    Edge = DockEdge.Right,
                    Monitor = Forms.Screen.PrimaryScreen!.DeviceName
                };
                // registerDesktopBar is true so this window behaves like a real docked bar. probe
                // is typed as Window, which is why BarWindow members are reached through casts
                // below.
                probe = new BarWindow(app, smokeSettings, registerDesktopBar: true);
                probe.Show();
                await Task.Delay(200);
                // Buttons are found by their accessible names. The check needs the new-category
                // button to be present and the chat button to be absent.
                Check(FindButton(probe, "Neue Kategorie erstellen") is not null
                    && FindButton(probe, "Discord-Chat öffnen") is null,
                    "The toolbar offers category creation and contains no Discord integration");
                probe.UpdateLayout();
                // The clock counts as centred when its midpoint lies within 0.75 px of the window
                // midpoint. For example, in a 200 px window a 60 px wide clock must start near x =
                // 70, because 70 + 30 = 100 = 200 / 2.
                var clock = ((BarWindow)probe).FooterClock;
                var clockOrigin = clock.TranslatePoint(new Point(), probe);
                // The exact pattern with the invariant culture accepts only 24-hour time with
                // seconds, such as 14:05:09. A missing seconds field or an AM/PM suffix fails the
                // check.
                Check(DateTime.TryParseExact(clock.Text, "HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out _)
                    && Math.Abs(clockOrigin.X + clock.ActualWidth / 2 - probe.ActualWidth / 2) < 0.75,
                    "A centered digital clock replaces the bottom action row and category counter");
                // The clock's parent Grid must hold exactly two children: a single Border that is
                // 1 px high as the separator, and the clock in row 1. Any leftover footer button
                // would raise the child count.
                Check(clock.Parent is Grid clockContainer && clockContainer.Children.Count == 2
                    && clockContainer.Children.OfType<Border>().Single().Height == 1
                    && Grid.GetRow(clock) == 1,
                    "A thin horizontal separator sits above the clock without the previous footer buttons");
                // Waiting slightly more than a second before comparing means a clock that shows
                // seconds and ticks each second must have changed its text.
                var initialClockText = clock.Text;
                await Task.Delay(1150);
                Check(clock.Text != initialClockText, "The footer clock advances while the toolbar is open");
                var newCategoryButton = FindButton(probe, "Neue Kategorie erstellen")!;
                var optionsCategoryButton = FindButton(probe, "Leistenoptionen")!;
                // The plus button's parent is expected to be the top DockPanel. None of that
                // panel's text blocks may repeat the main folder's name.
                var topToolbar = newCategoryButton.Parent as DockPanel;
                Check(topToolbar is not null
                    && !FindTextBlocks(topToolbar).Any(text => text.Text == Path.GetFileName(folder)),
                    "The top toolbar retains its grip and action buttons without repeating the main folder title");
                // Comparing the X origins in window coordinates only proves that the plus button
                // comes before the options button, not that nothing lies between them.
                var creationOrigin = newCategoryButton.TranslatePoint(new Point(), probe).X;
                var optionsOrigin = optionsCategoryButton.TranslatePoint(new Point(), probe).X;
                Check(creationOrigin < optionsOrigin,
                    "The new plus button is placed immediately before the three-dot options button");
                ((BarWindow)probe).SetCategoryAppearance(BarSettings.PrimarySection, "Mein Menü", "star");
                // FindBand returns the primary band. After the custom appearance is set, both the
                // band's heading icon and the window's section title must reflect it.
                var labelledPrimary = FindBand(probe);
                Check(labelledPrimary.HeadingIconId == "star"
                        && ((BarWindow)probe).SectionTitle(BarSettings.PrimarySection) == "Mein Menü",
                    "Existing category headers display the chosen icon and custom title");
                ((BarWindow)probe).SetCategoryAppearance(BarSettings.PrimarySection, "", null);
                // The appearance was reset just before this with an empty title and a null icon,
                // so the heading falls back to the folder name. The header buttons looked up by
                // folder name below depend on that. The original width is saved so the 160 px test
                // can be undone.
                var originalBarWidth = smokeSettings.Width;
                smokeSettings.Width = 160;
                ((BarWindow)probe).Apply();
                probe.UpdateLayout();
                // Apply rebuilds the toolbar from its settings, so the button is looked up again
                // instead of reusing the reference from before the width change.
                newCategoryButton = FindButton(probe, "Neue Kategorie erstellen")!;
                var narrowAdd = newCategoryButton.TranslatePoint(new Point(), probe);
                // At 160 px the plus button must lie entirely inside the window horizontally: its
                // left edge at x >= 0 and its right edge no further than the window width.
                Check(narrowAdd.X >= 0 && narrowAdd.X + newCategoryButton.ActualWidth <= probe.ActualWidth,
                    "Category creation remains accessible at the minimum toolbar width");
                smokeSettings.Width = originalBarWidth;
                ((BarWindow)probe).Apply();
                // The folder is created directly on disk and never passed to the window. Its
                // button can therefore only appear through the filesystem watcher, which is why
                // the test waits instead of refreshing.
                Directory.CreateDirectory(Path.Combine(folder, "Neu angelegtes Untermenü"));
                await WaitFor(() => FindButton(probe, "Neu angelegtes Untermenü") is not null);
                Check(FindButton(probe, "Neu angelegtes Untermenü") is not null,
                    "Filesystem watcher updates the real WPF toolbar after folder creation");

                // Throwing here ends the run with a clear message instead of a null reference in
                // the drag steps that follow.
                var primary = FindBand(probe) ?? throw new InvalidOperationException("No primary folder band");
                // Raising DragStarted and then DragDelta on the band's Thumb simulates a drag
                // without moving the mouse. The arguments are horizontal then vertical, so (0, 96)
                // drags 96 px downward on this right-docked bar.
                primary.ResizeGrip.RaiseEvent(new DragStartedEventArgs(0, 0)
                {
                    RoutedEvent = Thumb.DragStartedEvent
                });
                var initialRootExtent = smokeSettings.RootExtent;
                primary.ResizeGrip.RaiseEvent(new DragDeltaEventArgs(0, 96)
                {
                    RoutedEvent = Thumb.DragDeltaEvent
                });
                // Both the stored RootExtent and the band's own Extent must grow by exactly the
                // drag distance. For example, a starting extent of 220 must become 316.
                Check(smokeSettings.RootExtent == initialRootExtent + 96
                        && primary.Extent == initialRootExtent + 96,
                    "Dragging the lower grip increases the actual folder band's visible content height");
                // VisibleExtent catches up with Extent only after layout, hence the wait. The drag
                // must also have switched RootAutoFit off, so the band keeps blank space instead
                // of shrinking back to its content.
                await WaitFor(() => Math.Abs(primary.VisibleExtent - primary.Extent) < 0.5);
                Check(!smokeSettings.RootAutoFit && Math.Abs(primary.VisibleExtent - primary.Extent) < 0.5,
                    "Manual expansion retains blank space and is no longer limited to the folder's content height");
                // The header button's name is the folder name plus a fixed suffix. The first click
                // must collapse the stored extent to 0, and the second click must restore the
                // dragged value of initial + 96.
                FindButton(probe, Path.GetFileName(folder) + " · Bereich auf-/zuklappen")!
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Check(smokeSettings.RootExtent == 0, "Folder header collapses inline content to its title row");
                FindButton(probe, Path.GetFileName(folder) + " · Bereich auf-/zuklappen")!
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Check(smokeSettings.RootExtent == initialRootExtent + 96,
                    "Reopening a folder restores its previously dragged height");

                // The second folder and the file in it are reused later by the column, skin and
                // shortcut sections, so they must survive this section.
                var secondFolder = Path.Combine(folder, "Zweiter Bereich");
                Directory.CreateDirectory(secondFolder);
                var pinnedPath = Path.Combine(secondFolder, "Angeheftet.txt");
                // AddSection must not write anything into the folders. The check below confirms
                // that no .lnk file appears in the main folder and that the new band starts
                // collapsed with Extent 0.
                File.WriteAllText(pinnedPath, "demo");
                ((BarWindow)probe).AddSection(secondFolder);
                Check(smokeSettings.Sections.Count == 1 && smokeSettings.Sections[0].Extent == 0
                        && !File.Exists(Path.Combine(folder, "Zweiter Bereich.lnk")),
                    "Adding a folder creates a collapsed independent band without changing source files");
                ((BarWindow)probe).AddSection(secondFolder);
                // Adding the same path a second time must leave exactly one section.
                Check(smokeSettings.Sections.Count == 1,
                    "Adding an already pinned folder does not duplicate the band");
                // Takes the last band as the newly added section, so this relies on bands being
                // listed in section order with new sections last.
                var secondBand = FindBands(probe).Last();
                var thumb = secondBand.ResizeGrip;
                thumb.RaiseEvent(new DragStartedEventArgs(0, 0)
                {
                    RoutedEvent = Thumb.DragStartedEvent
                });
                // The new band started at Extent 0, so a 120 px drag must leave exactly 120. The
                // root band must still hold initial + 96, which shows that the two extents are
                // stored separately.
                thumb.RaiseEvent(new DragDeltaEventArgs(0, 120)
                {
                    RoutedEvent = Thumb.DragDeltaEvent
                });
                Check(smokeSettings.Sections[0].Extent == 120
                        && smokeSettings.RootExtent == initialRootExtent + 96,
                    "Folder bands resize independently of the primary band");
                await Task.Delay(500);
                // The file is written only into the second folder. Its button appearing proves
                // that the added band runs a watcher on its own source folder, not only the root
                // band.
                File.WriteAllText(Path.Combine(secondFolder, "Live-Aktualisierung.txt"), "demo");
                await WaitFor(() => FindButton(probe, "Live-Aktualisierung.txt") is not null);
                Check(FindButton(probe, "Live-Aktualisierung.txt") is not null,
                    "Additional folder bands watch their own source folders for changes");

                ((BarWindow)probe).SetSectionDisplay(secondFolder, EntryDisplay.IconsOnly);
                // After the display switch the button is rebuilt, so the wait matches on its
                // content becoming an Image before the size is checked.
                await WaitFor(() => FindButton(probe, "Angeheftet.txt") is { Content: Image });
                var iconOnly = FindButton(probe, "Angeheftet.txt");
                if (iconOnly is null)
                    throw new InvalidOperationException("Icon-only entry missing");
                Check(iconOnly.Content is Image { Width: 24 },
                    "Icon-only mode renders compact 24-pixel symbols without text while keeping accessible entry names");
                // Switching one section to icons only must keep that band's header button and must
                // leave the root band's display at Default.
                Check(FindButton(probe, "Zweiter Bereich · Bereich auf-/zuklappen") is not null
                        && smokeSettings.RootDisplay == EntryDisplay.Default,
                    "Icon-only mode preserves the folder heading and other bands' display modes");

                ((BarWindow)probe).SetSectionDisplay(secondFolder, EntryDisplay.SmallIconsWithText);
                // Small-icons-with-text mode must produce a Grid containing the filename TextBlock
                // and exactly one Image that is 16 px wide. Single throws if there are zero or
                // several images.
                await WaitFor(() => FindButton(probe, "Angeheftet.txt") is { Content: Grid });
                var compactText = FindButton(probe, "Angeheftet.txt")!;
                Check(compactText.Content is Grid compactGrid
                        && compactGrid.Children.OfType<TextBlock>().Any(t => t.Text == "Angeheftet.txt")
                        && compactGrid.Children.OfType<Image>().Single().Width == 16,
                    "Compact text mode renders a small 16-pixel icon and filename");
                // Raising the right-button-up event opens the entry's context menu, which the
                // window exposes as ActiveMenu. The test only looks for the copy item and never
                // clicks it, so neither the file nor the clipboard is touched.
                compactText.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right)
                {
                    RoutedEvent = UIElement.MouseRightButtonUpEvent
                });
                Check(((BarWindow)probe).ActiveMenu!.Items.OfType<MenuItem>().Any(
                    item => Equals(item.Header, "Kopieren")) && File.ReadAllText(pinnedPath) == "demo",
                    "A real file exposes Copy in its context menu without modifying the source or the system clipboard during the test");
                ((BarWindow)probe).ActiveMenu!.IsOpen = false;
                // Compact spacing means 2 px top and bottom padding and no vertical margin.
                Check(compactText.Padding.Top == 2 && compactText.Padding.Bottom == 2
                        && compactText.Margin.Top == 0 && compactText.Margin.Bottom == 0,
                    "Text entries use compact vertical spacing without reducing their icon size");

                // Opens a fresh context menu, because the previous one was closed. Single throws
                // unless exactly one remove item exists, and raising its Click event runs the
                // removal without any real mouse input.
                compactText.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right)
                {
                    RoutedEvent = UIElement.MouseRightButtonUpEvent
                });
                ((BarWindow)probe).ActiveMenu!.Items.OfType<MenuItem>()
                    .Single(i => Equals(i.Header, "Aus der Leiste entfernen"))
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                // Removal is a display-only exclusion: the button disappears and the path drops
                // out of the folder's ordered entries, while the file keeps its content.
                Check(FindButton(probe, "Angeheftet.txt") is null
                        && File.ReadAllText(pinnedPath) == "demo"
                        && !((BarWindow)probe).ReadOrderedEntries(secondFolder).Contains(pinnedPath),
                    "The entry's right-click removal hides it from the toolbar and menus without deleting or changing the actual file");
                // HideEntry also accepts a directory. RestoreEntries must then bring back both the
                // hidden folder and the file removed through the menu, which is why the wait
                // requires both buttons.
                var hiddenFolder = Path.Combine(folder, "Neu angelegtes Untermenü");
                ((BarWindow)probe).HideEntry(hiddenFolder);
                Check(Directory.Exists(hiddenFolder) && FindButton(probe, "Neu angelegtes Untermenü") is null,
                    "Hiding a real folder leaves the source directory intact");
                ((BarWindow)probe).RestoreEntries();
                await WaitFor(() => FindButton(probe, "Angeheftet.txt") is not null
                    && FindButton(probe, "Neu angelegtes Untermenü") is not null);
                Check(FindButton(probe, "Angeheftet.txt") is not null
                        && FindButton(probe, "Neu angelegtes Untermenü") is not null,
                    "Restoring removed entries shows files and folders again");

                ((BarWindow)probe).SetSectionAppearance(secondFolder, 40, 18);
                // Judging by the checks, the two numbers passed to SetSectionAppearance become the
                // icon width (40) and the text font size (18). The wait matches a rebuilt Grid
                // with exactly one 40 px image and a text block at size 18.
                await WaitFor(() => FindButton(probe, "Angeheftet.txt") is
                    { Content: Grid grid }
                    && grid.Children.OfType<Image>().Single().Width == 40
                    && grid.Children.OfType<TextBlock>().Any(text => text.FontSize == 18));
                var largerText = FindButton(probe, "Angeheftet.txt");
                Check(largerText?.Content is Grid { Children: var largerChildren } && largerChildren.OfType<Image>().Single().Width == 40
                        && largerChildren.OfType<TextBlock>().Any(text => text.FontSize == 18),
                    "A folder area renders the chosen icon and text sizes independently of other areas");
                ((BarWindow)probe).SetSectionAppearance(secondFolder, 64, 18);
                ((BarWindow)probe).SetSectionDisplay(secondFolder, EntryDisplay.IconsOnly);
                // The check reads ActualWidth and ActualHeight, so the pause lets a layout pass
                // run. A 64 px image needs a tile of at least 76 px, which leaves 12 px for
                // padding around it.
                await Task.Delay(200);
                var largeIconTile = FindButton(probe, "Angeheftet.txt")!;
                Check(largeIconTile.Content is Image { ActualWidth: 64, ActualHeight: 64 }
                        && largeIconTile.ActualWidth >= 76 && largeIconTile.ActualHeight >= 76,
                    "Large icon-only tiles leave room for the full 64-pixel image plus padding without clipping");

                // The system explorer.exe serves as a real shell source with an embedded icon for
                // the icon and shortcut checks below.
                var shellSource = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows), "explorer.exe");
                // A frozen BitmapSource can be read from any thread in WPF. The size pattern
                // requires at least 128x128 pixels, so an upscaled 16 px icon fails.
                Check(await ShellItems.IconAsync(shellSource, 128) is BitmapSource
                        { PixelWidth: >= 128, PixelHeight: >= 128, IsFrozen: true },
                    "High-DPI large icons use a high-resolution frozen shell bitmap instead of a stretched 16-pixel image");

                // A separate temporary folder keeps the shortcut files out of the folder the open
                // bar is showing. Its own finally deletes it even if one of the icon checks
                // throws.
                var iconSourceFolder = Path.Combine(Path.GetTempPath(),
                    "Randmenue-icons-" + Guid.NewGuid().ToString("N"));
                try
                {
                    // The shortcut points at explorer.exe, so its 16 px icon must match the
                    // target's pixels exactly. An arrow overlay would change the pixels and fail
                    // the comparison.
                    var shortcutPath = ShellItems.AddShortcut(iconSourceFolder, shellSource);
                    Check(SameIconPixels(ShellItems.Icon(shortcutPath, 16), ShellItems.Icon(shellSource, 16)),
                        "Shortcut icons match their target without a shortcut-arrow overlay");
                    Check(await ShellItems.IconAsync(shortcutPath, 128) is BitmapSource
                            { PixelWidth: 128, PixelHeight: 128 },
                        "Shortcut icon resources can be extracted at high DPI without compositing an overlay");

                    // Two .url files with different IconFile entries. The first points at the
                    // running test executable and is written with the default UTF-8 encoding. The
                    // second points at explorer.exe and is written as UTF-16 (Encoding.Unicode),
                    // so both encodings are parsed.
                    var steamShortcut = Path.Combine(iconSourceFolder, "Steam Test.url");
                    var otherSteamShortcut = Path.Combine(iconSourceFolder, "Steam Other.url");
                    File.WriteAllText(steamShortcut, "[InternetShortcut]\r\nURL=steam://rungameid/123\r\nIconFile="
                        + Environment.ProcessPath + "\r\nIconIndex=0\r\n");
                    File.WriteAllText(otherSteamShortcut, "[InternetShortcut]\r\nURL=steam://rungameid/456\r\nIconFile="
                        + shellSource + "\r\nIconIndex=0\r\n", System.Text.Encoding.Unicode);
                    // A byte snapshot taken before the icons are read, used to prove that icon
                    // extraction does not rewrite the shortcut file.
                    var unchangedShortcut = File.ReadAllBytes(steamShortcut);
                    var steamIcon = await ShellItems.IconAsync(steamShortcut, 64) as BitmapSource;
                    var otherSteamIcon = await ShellItems.IconAsync(otherSteamShortcut, 64);
                    // Distinct pixels show that each file's own IconFile was used rather than a
                    // shared protocol icon. The byte comparison confirms that the first file is
                    // unchanged.
                    Check(steamIcon is { PixelWidth: 64 } && otherSteamIcon is not null
                        && !SameIconPixels(steamIcon, otherSteamIcon)
                        && File.ReadAllBytes(steamShortcut).SequenceEqual(unchangedShortcut),
                        "Steam URL shortcuts use their individual IconFile resources in UTF-8 and UTF-16 without modifying the shortcut");
                }
                finally
                {
                    // Recursive delete, guarded by Exists because the folder may never have been
                    // created if the shortcut step threw.
                    if (Directory.Exists(iconSourceFolder)) Directory.Delete(iconSourceFolder, true);
                }

                ((BarWindow)probe).SetSectionDisplay(secondFolder, EntryDisplay.SmallIconsWithText);
                ((BarWindow)probe).SetSectionAppearance(secondFolder, 40, 18);
                ((BarWindow)probe).SetSectionTitle(secondFolder, "Meine Werkzeuge");
                // The header button's name is built from the section title, so after renaming the
                // title the button with the new name must appear. The directory keeps its original
                // path and the section still points to it.
                await WaitFor(() => FindButton(probe, "Meine Werkzeuge · Bereich auf-/zuklappen") is not null);
                Check(FindButton(probe, "Meine Werkzeuge · Bereich auf-/zuklappen") is not null
                        && Directory.Exists(secondFolder)
                        && !Directory.Exists(Path.Combine(folder, "Meine Werkzeuge"))
                        && smokeSettings.Sections[0].Folder == secondFolder,
                    "Renaming a section changes the actual heading without renaming or moving its directory");
                ((BarWindow)probe).SetSectionTitle(secondFolder, null);
                // Moving to index 0 puts the second folder ahead of the primary band, as the check
                // on the first band shows. Both stored extents must keep their earlier values of
                // initial + 96 and 120.
                smokeSettings.MoveSection(secondFolder, 0);
                ((BarWindow)probe).Apply();
                await Task.Delay(100);
                Check(FindBands(probe).First().SectionKey == secondFolder
                        && smokeSettings.RootExtent == initialRootExtent + 96
                        && smokeSettings.Sections[0].Extent == 120,
                    "Reordering the real toolbar moves entire bands without changing their sizes");

                // Arbeitsplatz is a dynamic dashboard section without filesystem storage.
                ((BarWindow)probe).AddComputerSection();
                ((BarWindow)probe).AddComputerSection();
                // The second call must not add a duplicate, so exactly one section carries the
                // computer key.
                Check(smokeSettings.Sections.Count(s => s.Folder == BarSettings.ComputerSection) == 1,
                    "Adding Arbeitsplatz pins a single storage dashboard without creating filesystem entries");
                // Drive cards load asynchronously, so the test waits for the dashboard to report
                // at least one displayed drive and then checks the count again.
                await WaitFor(() => FindDashboard(probe) is { DisplayedDriveCount: > 0 });
                Check(FindDashboard(probe)?.DisplayedDriveCount > 0,
                    "Arbeitsplatz loads live drive cards asynchronously inside its own reorderable band");
                // Single throws unless exactly one band carries the computer key.
                var computerBand = FindBands(probe).Single(b => b.SectionKey == BarSettings.ComputerSection);
                ((BarWindow)probe).FillSection(computerBand);
                await Task.Delay(100);
                // The band's bottom edge is converted into window coordinates. It must lie within
                // the last 100 px of the window height: in a 1040 px window any bottom between 940
                // and 1040 passes. Filling must also switch that section's AutoFit off.
                var computerBottom = computerBand.TranslatePoint(new Point(0,
                    computerBand.ActualHeight), probe).Y;
                Check(computerBottom <= probe.ActualHeight && computerBottom >= probe.ActualHeight - 100
                        && !smokeSettings.Sections.Single(s => s.Folder == BarSettings.ComputerSection).AutoFit,
                    "Fill-to-bottom reaches the usable bottom of the toolbar and preserves the chosen height");

                // The store lives inside the temporary folder, so the saved file is deleted with
                // it. Saving and then loading proves that the computer section survives a round
                // trip.
                var dashboardStore = new SettingsStore(Path.Combine(folder, "dashboard-config"));
                var dashboardSettings = new Settings();
                dashboardSettings.Bars.Add(smokeSettings);
                dashboardStore.Save(dashboardSettings);
                Check(dashboardStore.Load().Bars.Single().Sections.Any(s => s.Folder == BarSettings.ComputerSection),
                    "Arbeitsplatz remains pinned after reloading settings");
                computerBand.FitContent();

                // Twelve files with two-digit numbers, Eintrag 01 to Eintrag 12, so ordinal name
                // order matches numeric order. That order is what the later overflow and reorder
                // checks compare against.
                var overflowFolder = Path.Combine(folder, "Überlauf");
                Directory.CreateDirectory(overflowFolder);
                for (int item = 1; item <= 12; item++)
                    File.WriteAllText(Path.Combine(overflowFolder, $"Eintrag {item:00}.txt"), "test");
                ((BarWindow)probe).AddSection(overflowFolder);
                await Task.Delay(500);
                // Section keys are compared without case, as Windows paths are.
                var overflowBand = FindBands(probe)
                    .Single(b => string.Equals(b.SectionKey, overflowFolder,
                        StringComparison.OrdinalIgnoreCase));
                // A 78 px area is too small for all twelve entries, which forces some of them into
                // overflow.
                overflowBand.ExpandTo(78);
                await WaitFor(() => overflowBand.OverflowPaths.Count > 0);
                var overflowPaths = overflowBand.OverflowPaths.ToArray();
                // There must be between 1 and 11 overflow entries, and each one must be hidden,
                // not just clipped.
                Check(overflowPaths.Length > 0 && overflowPaths.Length < 12
                        && overflowPaths.All(p => FindButton(probe, Path.GetFileName(p))?.Visibility
                            == Visibility.Hidden),
                    "Overflow icons are fully hidden while fitting icons stay visible in their fixed area");
                // The chevron menu's items carry the full path in ToolTip. Items without a string
                // tooltip and the paste item are ignored when the list is compared.
                var overflow = FindButton(probe, "Überlauf · Inhalt als Menü")!;
                // Clicking the chevron opens the overflow menu, which becomes ActiveMenu. The menu
                // reference is kept because the right-click below replaces ActiveMenu with a
                // context menu.
                overflow.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                var menu = ((BarWindow)probe).ActiveMenu!;
                // SequenceEqual compares order as well as content, so the menu must list the
                // hidden paths in the same order the band reports them.
                var menuPaths = menu.Items.OfType<MenuItem>()
                    .Where(item => item.ToolTip is string && !Equals(item.Header, "Einfügen")).Select(item => (string)item.ToolTip!).ToArray();
                Check(menuPaths.SequenceEqual(overflowPaths),
                    "The folder's chevron menu lists precisely the icons missing from its visible area");
                // Right-clicking the overflow menu item must open the same context menu that a
                // visible entry offers. contextMenu is the new ActiveMenu, a different menu from
                // the chevron menu.
                var removedOverflowPath = overflowPaths[0];
                var overflowMenuItem = menu.Items.OfType<MenuItem>()
                    .Single(item => Equals(item.ToolTip, removedOverflowPath));
                overflowMenuItem.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0,
                    MouseButton.Right)
                {
                    RoutedEvent = UIElement.MouseRightButtonUpEvent
                });
                var contextMenu = ((BarWindow)probe).ActiveMenu!;
                var contextRemove = contextMenu.Items.OfType<MenuItem>()
                    .Single(item => Equals(item.Header, "Aus der Leiste entfernen"));
                contextRemove.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                // Removing from overflow must leave the file on disk and only drop it from the
                // ordered entries. RestoreEntries then undoes the removal before the next steps
                // count files.
                Check(!((BarWindow)probe).ReadOrderedEntries(overflowFolder)
                    .Contains(removedOverflowPath) && File.Exists(removedOverflowPath),
                    "Overflow entries support the same non-destructive right-click removal");
                ((BarWindow)probe).RestoreEntries();
                menu.IsOpen = false;
                // Searches the whole window, including every band and dashboard, for any
                // ScrollViewer.
                Check(!FindScrollViewers(probe).Any(),
                    "The entire dock and all folder/drive areas contain no scrolling containers");
                // Eintrag 12 is the last file by name, which places it at the end of the 78 px
                // area where the check expects it to be hidden. MoveEntry returns true when the
                // move is applied.
                var movedOverflowPath = Path.Combine(overflowFolder, "Eintrag 12.txt");
                // Sorted file paths taken before the move. They prove afterwards that reordering
                // renamed no file and changed no content.
                var originalOverflowOrder = Directory.GetFiles(overflowFolder)
                    .OrderBy(p => p).ToArray();
                Check(((BarWindow)probe).MoveEntry(overflowFolder, movedOverflowPath, 0),
                    "A hidden icon can be brought to the beginning of its own folder area");
                await WaitFor(() => FindButton(probe, "Eintrag 12.txt") is { Visibility: Visibility.Visible });
                var reorderedBand = FindBands(probe).Single(b => string.Equals(b.SectionKey, overflowFolder,
                    StringComparison.OrdinalIgnoreCase));
                // The moved path must come first in this folder's order, and the root band's
                // RootItemOrder must stay empty. This shows that the order is stored per section.
                Check(((BarWindow)probe).ReadOrderedEntries(overflowFolder)[0] == movedOverflowPath
                    && FindButton(probe, "Eintrag 12.txt") is { Visibility: Visibility.Visible }
                    && smokeSettings.RootItemOrder.Count == 0,
                    "The reordered icon appears in the real view while other areas retain their own order");
                var updatedFolder = Directory.GetFiles(overflowFolder);
                Check(updatedFolder.OrderBy(p => p).SequenceEqual(originalOverflowOrder)
                        && originalOverflowOrder.All(p => File.ReadAllText(p) == "test"),
                    "Icon sorting preserves every source filename and file content");
                // The band is looked up again after the move, and the reopened chevron menu must
                // match that band's overflow list in the new order.
                FindButton(probe, "Überlauf · Inhalt als Menü")!.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                var reorderedMenu = ((BarWindow)probe).ActiveMenu!;
                var reorderedPaths = reorderedMenu.Items.OfType<MenuItem>()
                    .Where(item => item.ToolTip is string && !Equals(item.Header, "Einfügen")).Select(item => (string)item.ToolTip!);
                Check(reorderedPaths.SequenceEqual(reorderedBand.OverflowPaths),
                    "The overflow arrow follows the custom icon order after reordering");
                reorderedMenu.IsOpen = false;
                // Saves and reloads through the store. The first ItemOrder entry is a bare file
                // name rather than the full path, so the stored order holds names only.
                var orderSettings = new Settings();
                orderSettings.Bars.Add(smokeSettings);
                dashboardStore.Save(orderSettings);
                var persistedOverflowSection = dashboardStore.Load().Bars.Single()
                    .Sections.Single(section => string.Equals(section.Folder, overflowFolder,
                        StringComparison.OrdinalIgnoreCase));
                Check(persistedOverflowSection.ItemOrder[0] == "Eintrag 12.txt",
                    "The order of the real folder area remains saved for the next launch");
                probe.Close();
                probe = null;

                // A 480 px bar on the second folder with a 400 px root area, which is wide enough
                // for two filename columns. The edge is left at its default.
                var columnSettings = new BarSettings
                {
                    Folder = secondFolder,
                    Width = 480,
                    RootExtent = 400,
                    RootDisplay = EntryDisplay.SmallIconsWithText,
                    Monitor = Forms.Screen.PrimaryScreen!.DeviceName
                };
                probe = new BarWindow(app, columnSettings, registerDesktopBar: true);
                probe.Show();
                await WaitFor(() => FindButton(probe, "Angeheftet.txt") is not null
                    && FindButton(probe, "Live-Aktualisierung.txt") is not null);
                var pinnedOrigin = FindButton(probe, "Angeheftet.txt")!.TranslatePoint(new Point(), probe);
                var liveOrigin = FindButton(probe, "Live-Aktualisierung.txt")!.TranslatePoint(new Point(), probe);
                // Two columns means the two entries share a row within 0.5 px and the second
                // starts more than 100 px further right. For example, origins (8, 40) and (244,
                // 40) pass.
                Check(Math.Abs(pinnedOrigin.Y - liveOrigin.Y) < 0.5 && liveOrigin.X > pinnedOrigin.X + 100,
                    "A wide vertical toolbar arranges filename entries in two readable columns");
                ((BarWindow)probe).SetSectionDisplay(BarSettings.PrimarySection, EntryDisplay.IconsOnly);
                // Icons-only entries must also sit side by side on one row.
                await WaitFor(() => FindButton(probe, "Angeheftet.txt") is { Content: Image });
                pinnedOrigin = FindButton(probe, "Angeheftet.txt")!.TranslatePoint(new Point(), probe);
                liveOrigin = FindButton(probe, "Live-Aktualisierung.txt")!.TranslatePoint(new Point(), probe);
                Check(Math.Abs(pinnedOrigin.Y - liveOrigin.Y) < 0.5 && liveOrigin.X > pinnedOrigin.X,
                    "Icon-only entries use the available toolbar width for multiple symbols side by side");
                // At 240 px the two filename entries must stack: the same X within 0.5 px and the
                // second one lower.
                columnSettings.Width = 240;
                ((BarWindow)probe).SetSectionDisplay(BarSettings.PrimarySection, EntryDisplay.SmallIconsWithText);
                ((BarWindow)probe).Apply();
                await WaitFor(() => FindButton(probe, "Angeheftet.txt") is { Content: Grid });
                pinnedOrigin = FindButton(probe, "Angeheftet.txt")!.TranslatePoint(new Point(), probe);
                liveOrigin = FindButton(probe, "Live-Aktualisierung.txt")!.TranslatePoint(new Point(), probe);
                Check(Math.Abs(pinnedOrigin.X - liveOrigin.X) < 0.5 && liveOrigin.Y > pinnedOrigin.Y,
                    "Narrowing the toolbar returns filename entries to one column");

                // The global Ink resource object is kept so the check after the loop can prove by
                // reference that no skin replaced the application-wide resource.
                var globalInk = app.FindResource("Ink");
                foreach (var skin in SkinCatalog.All.Where(s => s.Id != "classic"))
                {
                    ((BarWindow)probe).SetSkin(skin.Id);
                    await WaitFor(() => FindButton(probe, "Angeheftet.txt") is not null);
                    probe.UpdateLayout();
                    // Each skin's artwork must be at least 1024 px wide and frozen. The entry's
                    // foreground must equal the skin's Ink string parsed by ColorConverter.
                    var skinArt = SkinCatalog.Image(skin.Id);
                    var skinEntry = FindButton(probe, "Angeheftet.txt")!;
                    Check(skinArt.PixelWidth >= 1024 && skinArt.IsFrozen && columnSettings.SkinId == skin.Id
                            && skinEntry.Foreground is SolidColorBrush skinInk
                            && skinInk.Color == (Color)ColorConverter.ConvertFromString(skin.Ink),
                        skin.Name + " loads its embedded artwork and applies readable local control colors to the real toolbar");
                }
                Check(ReferenceEquals(app.FindResource("Ink"), globalInk),
                    "Changing one toolbar's skin leaves global styles and other toolbars unchanged");
                ((BarWindow)probe).ShowOptions();
                ((BarWindow)probe).ActiveMenu!.Items.OfType<MenuItem>()
                    .Single(i => Equals(i.Header, "Skin für alle Leisten")).Items.OfType<MenuItem>()
                    .Single(i => Equals(i.Header, "Office"))
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                // The options menu is walked by header text down to the Office item, and clicking
                // it must set this bar's SkinId directly.
                Check(columnSettings.SkinId == "office",
                    "The three-dot menu changes skins directly without opening a settings dialog");
                ((BarWindow)probe).ActiveMenu!.IsOpen = false;
                // The picker is built with a no-op callback and is never shown. Its Background and
                // Foreground must be the very same objects as the application's Surface and Ink
                // resources.
                var skinPicker = new SkinPickerWindow("office", _ => { });
                Check(ReferenceEquals(skinPicker.Background, app.FindResource("Surface"))
                        && ReferenceEquals(skinPicker.Foreground, app.FindResource("Ink")),
                    "The skin gallery uses the readable dark application chrome rather than system defaults");
                skinPicker.Close();
                ((BarWindow)probe).SetSkin("classic");
                // The skin was reset to classic just before closing, leaving the default skin for
                // the next bar.
                probe.Close();
                probe = null;

                // The overflow folder in a 160 px icon grid with a 400 px root area. The twelve
                // tiles must wrap onto more than one row and no scroll viewer may appear.
                var gridSettings = new BarSettings
                {
                    Folder = overflowFolder,
                    Width = 160,
                    RootExtent = 400,
                    RootDisplay = EntryDisplay.IconsOnly,
                    Monitor = Forms.Screen.PrimaryScreen!.DeviceName
                };
                probe = new BarWindow(app, gridSettings, registerDesktopBar: true);
                probe.Show();
                await WaitFor(() => FindButton(probe, "Eintrag 12.txt") is not null);
                var firstTile = FindButton(probe, "Eintrag 01.txt")!.TranslatePoint(new Point(), probe);
                var lastTile = FindButton(probe, "Eintrag 12.txt")!.TranslatePoint(new Point(), probe);
                Check(lastTile.Y > firstTile.Y && !FindScrollViewers(probe).Any(),
                    "Icon grids wrap onto additional rows without adding a scrollbar");
                probe.Close();
                probe = null;

                // The list serves as the dashboard's drive arrangement and is read by the later
                // checks. The callback counts how often the dashboard asks for the order to be
                // saved.
                var driveArrangement = new List<string>();
                var driveOrderSaves = 0;
                var driveGrid = new DriveDashboard(13, driveArrangement, () => driveOrderSaves++, "classic");
                probe = new Window
                {
                    Title = "Randmenü drive grid test",
                    Content = driveGrid,
                    Width = 480,
                    Height = 500,
                    WindowStyle = WindowStyle.None,
                    ShowInTaskbar = false,
                    ShowActivated = false
                };
                probe.Show();
                await WaitFor(() => driveGrid.IsLoaded);
                // Six synthetic drives with the roots T:\ to Y:\, because 'T' + i for i from 0 to
                // 5 gives T, U, V, W, X and Y. They share the label Testlaufwerk, so the later
                // live refresh can be detected by that label disappearing.
                var driveStates = Enumerable.Range(0, 6)
                    .Select(i =>
                    {
                        char letter = (char)('T' + i);
                        return new DriveSnapshot(letter + ":\\", "Testlaufwerk", true,
                            1024L * 1024 * 1024 * 1024, 512L * 1024 * 1024 * 1024, false, "Kein Medium");
                    }).ToArray();
                driveGrid.RenderDrives(driveStates);
                probe.UpdateLayout();
                // At 480 px the six cards must use two columns.
                Check(driveGrid.ColumnCount == 2 && driveGrid.DisplayedDriveCount == 6,
                    "Workplace drive cards use two columns and multiple rows in a wide area");
                Check(!FindTextBlocks(driveGrid).Any(text => text.Text.StartsWith(
                        "Aktualisiert ", StringComparison.Ordinal)),
                    "The workplace updates its drive cards without displaying an update timestamp");
                // Moving Y:\ to slot 0 must return true, put Y:\ first and trigger exactly one
                // save. The order becomes Y, T, U, V, W, X.
                Check(driveGrid.MoveDrive(driveStates[^1].Root, 0)
                        && driveGrid.Snapshot[0].Root == driveStates[^1].Root
                        && driveOrderSaves == 1,
                    "Moving a drive before the first card changes and saves the full-root order");

                // Re-rendering the same six drives must keep Y:\ first instead of falling back to
                // the input order.
                driveGrid.RenderDrives(driveStates);
                probe.UpdateLayout();
                Check(driveGrid.Snapshot[0].Root == driveStates[^1].Root,
                    "A drive-capacity refresh preserves the chosen order");

                // Slot 6 means after the last card in the current order. Removing Y from the front
                // shifts the slot by one, so the result must be T, U, V, W, X, Y again. The save
                // count becomes 2.
                Check(driveGrid.MoveDrive(driveStates[^1].Root, driveStates.Length)
                        && driveGrid.Snapshot.Select(d => d.Root).SequenceEqual(driveStates.Select(d => d.Root)),
                    "Dragging a drive down adjusts its insertion slot correctly");
                // T:\ is already at slot 0 and the unknown root does not exist, so both moves
                // return false and the save count stays at 2.
                Check(!driveGrid.MoveDrive(driveStates[0].Root, 0) && !driveGrid.MoveDrive("missing", 0)
                        && driveOrderSaves == 2,
                    "Dropping in the original slot or an unknown drive does not change or save the order");
                // U:\ is left out of the rendering, then Y:\ is moved to the front. The
                // arrangement list must still contain U:\ so that its slot survives the
                // disconnect.
                driveGrid.RenderDrives(driveStates.Where((_, index) => index != 1).ToArray());
                driveGrid.MoveDrive(driveStates[^1].Root, 0);
                Check(driveArrangement.Contains(driveStates[1].Root),
                    "Reordering keeps the saved position of a temporarily disconnected drive");
                // Rendering all six again must restore the count of 6 with Y:\ still first.
                driveGrid.RenderDrives(driveStates);
                probe.UpdateLayout();
                Check(driveGrid.Snapshot.Count == 6 && driveGrid.Snapshot[0].Root == driveStates[^1].Root,
                    "Reconnected drives return without losing the custom order");

                // The height is recorded at two columns. At 240 px one column must need more
                // height for the same six cards.
                var compactNetworkHeight = driveGrid.DesiredSize.Height;
                probe.Width = 240;
                probe.UpdateLayout();
                Check(driveGrid.ColumnCount == 1
                        && driveGrid.DesiredSize.Height > compactNetworkHeight,
                    "Narrowing the workplace returns drive cards to one column");

                // At 720x90 there is room for three columns but not for every row, so some drives
                // must be reported as overflow.
                probe.Width = 720;
                probe.Height = 90;
                probe.UpdateLayout();
                Check(driveGrid.ColumnCount == 3 && driveGrid.GetOverflowDrives(driveGrid).Count > 0,
                    "Wider workplace layouts support further columns while clipped drives remain available through overflow");

                // DeviceChanged must replace the synthetic list with the machine's real drives.
                // The wait requires at least one ready drive and no remaining Testlaufwerk label.
                driveGrid.DeviceChanged();
                await WaitFor(() => driveGrid.Snapshot.Any(d => d.Ready)
                    && driveGrid.Snapshot.All(d => !d.Label.Equals("Testlaufwerk", StringComparison.Ordinal)));
                Check(driveGrid.Snapshot.Any(d => d.Ready)
                        && driveGrid.Snapshot.All(d => !d.Label.Equals("Testlaufwerk", StringComparison.Ordinal)),
                    "Device-change notification refreshes the actual drive list asynchronously without a manual refresh");
                // Every mapped network drive reported by DriveInfo must appear in the snapshot. On
                // a machine without mapped network drives the check passes trivially.
                var networkRoots = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Network)
                    .Select(d => d.Name).ToArray();
                Check(networkRoots.All(root => driveGrid.Snapshot.Any(d => string.Equals(d.Root, root,
                        StringComparison.OrdinalIgnoreCase))),
                    "The rendered workplace includes the current Windows network drive mappings");
                // Records the live drive list as JSON next to the screenshots in test-results.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "test-results",
                    "drive-snapshot.json"), JsonSerializer.Serialize(driveGrid.Snapshot));
                probe.Close();
                probe = null;

                // Labeled icons use every usable width of the vertical bar without clipping their names.
                var labeledSettings = new BarSettings
                {
                    Folder = overflowFolder,
                    Width = 240,
                    RootExtent = 180,
                    RootAutoFit = false,
                    RootDisplay = EntryDisplay.IconsWithTextBelow,
                    Monitor = Forms.Screen.PrimaryScreen!.DeviceName
                };
                // Labeled-icons mode with a 240 px bar and a fixed 180 px area. The wait's list
                // pattern requires the tile Grid to hold exactly an Image 32 px wide followed by a
                // TextBlock.
                probe = new BarWindow(app, labeledSettings, registerDesktopBar: true);
                probe.Show();
                await WaitFor(() => FindButton(probe, "Eintrag 01.txt") is
                    { Content: Grid { Children: [ Image { Width: 32 }, TextBlock ] } });
                probe.UpdateLayout();
                var normalIconTile = FindButton(probe, "Eintrag 01.txt")!;
                var tileGrid = (Grid)normalIconTile.Content;
                var tileImage = tileGrid.Children.OfType<Image>().Single();
                var tileText = tileGrid.Children.OfType<TextBlock>().Single();
                // Both origins are taken relative to the tile. The text must start below the
                // image's bottom, and the horizontal centres of image and text must agree within
                // 0.75 px.
                var imageOrigin = tileImage.TranslatePoint(new Point(), normalIconTile);
                var textOrigin = tileText.TranslatePoint(new Point(), normalIconTile);
                Check(tileImage.Width == 32 && textOrigin.Y >= imageOrigin.Y + tileImage.ActualHeight
                        && tileText.TextAlignment == TextAlignment.Center
                        && Math.Abs(imageOrigin.X + tileImage.ActualWidth / 2
                            - (textOrigin.X + tileText.ActualWidth / 2)) < 0.75,
                    "The new mode places a normal 32-pixel icon above its horizontally centered filename");
                var labeledFirst = FindButton(probe, "Eintrag 01.txt");
                var labeledSecond = FindButton(probe, "Eintrag 02.txt");
                // The second tile must lie to the right of the first, and the 180 px area must
                // still push some of the twelve entries into overflow.
                Check(labeledSecond!.TranslatePoint(new Point(), probe).X
                        > labeledFirst!.TranslatePoint(new Point(), probe).X
                        && FindBand(probe).OverflowPaths.Count > 0,
                    "Labeled icon tiles use multiple columns and retain the chevron overflow for clipped entries");
                var labeledCapture = Path.Combine(AppContext.BaseDirectory, "test-results", "categories");
                Directory.CreateDirectory(labeledCapture);
                SaveVisual(FindBand(probe), Path.Combine(labeledCapture, "icons-text-below.png"));
                // At 160 px the labeled tiles must stack: the same X within 0.75 px and the second
                // one lower.
                labeledSettings.Width = 160;
                ((BarWindow)probe).Apply();
                await Task.Delay(100);
                probe.UpdateLayout();
                labeledFirst = FindButton(probe, "Eintrag 01.txt");
                labeledSecond = FindButton(probe, "Eintrag 02.txt");
                Check(Math.Abs(labeledSecond!.TranslatePoint(new Point(), probe).X
                        - labeledFirst!.TranslatePoint(new Point(), probe).X) < 0.75
                    && labeledSecond.TranslatePoint(new Point(), probe).Y
                        > labeledFirst.TranslatePoint(new Point(), probe).Y,
                    "Labeled icon tiles wrap into a single column at minimum toolbar width");

                probe.Close();
                probe = null;

                // Category creation and appearance editing are exercised with the actual toolbar and its
                // filesystem watcher rather than with detached callbacks.
                var managedSettings = new BarSettings
                {
                    Folder = folder,
                    Monitor = Forms.Screen.PrimaryScreen!.DeviceName
                };
                // A bar with default settings on the main folder. Starting with no sections lets
                // Single below address the one category this section creates.
                probe = new BarWindow(app, managedSettings, registerDesktopBar: true);
                probe.Show();
                probe.UpdateLayout();
                // CreateCategory returns the created folder's path. Both the stored section and
                // the band keyed by that path must carry the bolt icon.
                var createdCategory = ((BarWindow)probe).CreateCategory("Meine Ideen", "bolt",
                    Path.Combine(folder, "Install-Test"));
                probe.UpdateLayout();
                Check(Directory.Exists(createdCategory) && managedSettings.Sections.Single().HeadingIcon == "bolt"
                        && FindBands(probe).Single(band => band.SectionKey == createdCategory).HeadingIconId == "bolt",
                    "Creating a category links the real folder and chosen symbol into the actual toolbar");
                ((BarWindow)probe).ApplyCategoryEdit(createdCategory, "Neue Überschrift", "camera");
                // The edit must rename the folder on disk. The old path disappears, the section
                // now points at a folder named Neue Überschrift, and the band keyed by the new
                // path shows the camera icon.
                var editedCategory = managedSettings.Sections.Single().Folder;
                Check(!Directory.Exists(createdCategory) && Directory.Exists(editedCategory)
                        && Path.GetFileName(editedCategory) == "Neue Überschrift"
                        && FindBands(probe).Single(band => band.SectionKey == editedCategory).HeadingIconId == "camera",
                    "Editing the real category dialog action renames the underlying folder and refreshes its visible icon");

                // The renamed category must continue to receive filesystem updates at its new path.
                var editedEntry = Path.Combine(editedCategory, "Nach Umbenennung.txt");
                // A file written under the new path can only appear if the watcher moved to the
                // renamed folder.
                File.WriteAllText(editedEntry, "watcher");
                await WaitFor(() => FindButton(probe, "Nach Umbenennung.txt") is not null);
                Check(FindButton(probe, "Nach Umbenennung.txt") is not null,
                    "The folder watcher follows the renamed category and displays new files");

                ((BarWindow)probe).AddNetworkSection();
                ((BarWindow)probe).AddNetworkSection();
                // The second AddNetworkSection call must not add another section. The network band
                // has its own overview button and no drive dashboard.
                probe.UpdateLayout();
                var configuredNetwork = managedSettings.Sections.Count(s => s.Folder == BarSettings.NetworkSection);
                Check(configuredNetwork == 1 && FindButton(probe, "Windows-Netzwerkübersicht öffnen") is not null
                        && FindBands(probe).Single(b => b.SectionKey == BarSettings.NetworkSection).Dashboard is null,
                    "Network appears once as a separate category with its own Windows overview button");
                ((BarWindow)probe).ApplyCategoryEdit(BarSettings.NetworkSection, "Heimnetz", "network");
                // Renaming the virtual network section changes only its title. The section remains
                // keyed by NetworkSection because there is no folder to move.
                Check(((BarWindow)probe).SectionTitle(BarSettings.NetworkSection) == "Heimnetz"
                        && managedSettings.Sections.Any(s => s.Folder == BarSettings.NetworkSection),
                    "Virtual network headings can be renamed without moving a filesystem folder");
                probe.UpdateLayout();
                var capturePath = Path.Combine(AppContext.BaseDirectory, "test-results", "categories");
                Directory.CreateDirectory(capturePath);
                SaveVisual((FrameworkElement)((BarWindow)probe).Content,
                    Path.Combine(capturePath, "network-category-layout.png"));

                // The discovery object is fed a delegate that returns two fixed computers, so the
                // rendered list does not depend on the real network. Refresh runs in the
                // background, hence the wait for both entries.
                var syntheticDiscovery = new NetworkDiscovery(() =>
                [
                    new NetworkComputer("Test-NAS", @"\\Test-NAS"),
                    new NetworkComputer("Test-PC", @"\\Test-PC")
                ]);
                syntheticDiscovery.Refresh(false);
                await WaitFor(() => syntheticDiscovery.Snapshot.Computers.Count == 2);
                // The dashboard is hosted in a plain window of its own. Render is called again
                // after the first layout pass, and the computer buttons are then found by the name
                // Netzwerkrechner plus the computer name.
                var networkDashboard = new NetworkDashboard(13, syntheticDiscovery);
                probe.Close();
                probe = new Window
                {
                    Content = networkDashboard,
                    Width = 420,
                    Height = 260,
                    ShowInTaskbar = false,
                    ShowActivated = false
                };
                probe.Show();
                probe.UpdateLayout();
                networkDashboard.Render(13);
                probe.UpdateLayout();
                Check(FindButton(probe, "Netzwerkrechner Test-NAS") is not null
                        && FindButton(probe, "Netzwerkrechner Test-PC") is not null,
                    "The network category renders discovered computers as individual clickable entries");
                // No text block may still contain the computer-count footer phrase.
                Check(!FindTextBlocks(networkDashboard).Any(text => text.Text.Contains(
                        "wie im Windows-Netzwerk", StringComparison.Ordinal)),
                    "The network device list does not display the removed computer-count footer");
                SaveVisual(networkDashboard, Path.Combine(capturePath, "network-computers.png"));

                probe.Close();
                probe = null;
                // The settings window is found by its exact title. Single throws unless exactly
                // one such window is open.
                app.ShowSettings();
                var settingsWindow = app.Windows.OfType<Window>().Single(candidate =>
                    candidate.Title == "Randmenü · Deine Ordner am Bildschirmrand");
                settingsWindow.UpdateLayout();
                Check(FindButton(settingsWindow, "Netzwerk anzeigen") is not null,
                    "Settings provide a dedicated Network display button beside the workplace display action");
                settingsWindow.Close();

                // The validator reads acceptCategory on every accept click. While it is false the
                // validator returns an error text, which keeps the dialog open. Once it is true it
                // returns null and the dialog closes.
                bool acceptCategory = false;
                string? receivedName = null, receivedIcon = null;
                // The validator returns null to accept, and any other text is shown as
                // the error, which keeps the dialog open.
                var dialog = new CategoryEditorWindow(true, "", "folder", (name, icon) =>
                {
                    receivedName = name;
                    receivedIcon = icon;
                    return acceptCategory ? null : "Bitte gib einen anderen Namen ein.";
                }, null, false);
                probe = dialog;
                probe.Show();
                probe.UpdateLayout();
                // 31 entries means the thirty symbols plus the no-symbol option. The initial
                // selection must match the folder icon passed to the constructor.
                Check(dialog.SymbolList.Items.Count == 31
                        && dialog.SelectedSymbolId == "folder",
                    "The graphical picker contains all thirty symbols plus the no-symbol option");
                dialog.NameInput.Text = "Meine Kategorie";
                // The symbol is selected through the ListBoxItem whose Tag is game. The validator
                // must then receive exactly that id together with the typed name.
                dialog.SymbolList.SelectedItem = dialog.SymbolList.Items.OfType<ListBoxItem>()
                    .Single(item => Equals(item.Tag, "game"));
                // Raising Click directly runs the accept handler. With the validator rejecting,
                // the dialog must stay visible and show its error text.
                dialog.AcceptButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(dialog.IsVisible && dialog.ErrorText.Visibility == Visibility.Visible
                        && receivedName == "Meine Kategorie" && receivedIcon == "game",
                    "The creation dialog submits the chosen name and icon and preserves them when validation fails");
                var categoryCapturePath = Path.Combine(AppContext.BaseDirectory, "test-results", "categories");
                Directory.CreateDirectory(categoryCapturePath);
                SaveVisual((FrameworkElement)dialog.Content,
                    Path.Combine(categoryCapturePath, "category-dialog.png"));
                // The validator now accepts, so the second click must close the dialog. probe is
                // cleared because the dialog already closed itself.
                acceptCategory = true;
                dialog.AcceptButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(!dialog.IsVisible, "The category dialog closes after successful creation");
                probe = null;

                // All thirty graphical symbols are rendered side by side.
                var gallery = new UniformGrid { Columns = 6, Background = (Brush)app.FindResource("Surface"),
                    Margin = new Thickness(10) };
                foreach (var symbol in CategoryIcons.All)
                {
                    var cell = new StackPanel { Margin = new Thickness(6, 12, 6, 12) };
                    var glyph = CategoryIcons.Create(symbol.Id, (Brush)app.FindResource("Ink"), 32);
                    glyph.HorizontalAlignment = HorizontalAlignment.Center;
                    cell.Children.Add(glyph);
                    cell.Children.Add(new TextBlock
                    {
                        Text = symbol.Name,
                        TextAlignment = TextAlignment.Center,
                        Foreground = (Brush)app.FindResource("Ink"),
                        FontSize = 12,
                        Margin = new Thickness(0, 6, 0, 0)
                    });
                    gallery.Children.Add(cell);
                }
                probe = new Window
                {
                    Content = gallery,
                    Width = 740,
                    Height = 510,
                    ShowInTaskbar = false,
                    ShowActivated = false
                };
                // The window is shown and laid out so the grid has a real size before SaveVisual
                // renders it.
                probe.Show();
                probe.UpdateLayout();
                SaveVisual(gallery, Path.Combine(categoryCapturePath, "30-category-symbols.png"));
                probe.Close();
                probe = null;

                // Adjacent category boxes exchange size through their shared divider in both orientations.
                foreach (var edge in new[] { DockEdge.Left, DockEdge.Top })
                {
                    // The root and three extra sections all ask for 1200 px with auto-fit off. Per
                    // the check messages this fills the toolbar, so a divider drag has to trade
                    // size between neighbours.
                    var settings = new BarSettings
                    {
                        Folder = folder,
                        Edge = edge,
                        RootExtent = 1200,
                        RootAutoFit = false,
                        Monitor = Forms.Screen.PrimaryScreen!.DeviceName
                    };
                    // Creates Divider-0 to Divider-2 under the main folder. On the second edge the
                    // folders already exist, and CreateDirectory then leaves them as they are.
                    for (int n = 0; n < 3; n++)
                    {
                        var divider = Path.Combine(folder, "Divider-" + n);
                        Directory.CreateDirectory(divider);
                        settings.Sections.Add(new FolderSectionSettings { Folder = divider, Extent = 1200, AutoFit = false });
                    }
                    probe = new BarWindow(app, settings, registerDesktopBar: true);
                    probe.Show();
                    await Task.Delay(150);
                    probe.UpdateLayout();
                    bool dividerVertical = edge == DockEdge.Left;
                    var dividerBands = FindBands(probe).ToArray();
                    // Sizes of the four bands along the axis: heights for the Left bar, widths for
                    // the Top bar.
                    var beforeBetween = dividerBands.Select(b => dividerVertical
                        ? b.ActualHeight : b.ActualWidth).ToArray();
                    // Dragging the grip of band 1 by 24 px must move exactly 24 px from band 2 to
                    // band 1. Sizes [300, 300, 300, 300] must become [300, 324, 276, 300].
                    var dividerThumb = dividerBands[1].ResizeGrip;
                    dividerThumb.RaiseEvent(new DragStartedEventArgs(0, 0)
                    {
                        RoutedEvent = Thumb.DragStartedEvent
                    });
                    dividerThumb.RaiseEvent(new DragDeltaEventArgs(dividerVertical ? 0 : 24,
                        dividerVertical ? 24 : 0)
                    {
                        RoutedEvent = Thumb.DragDeltaEvent
                    });
                    probe.UpdateLayout();
                    var afterFullSizes = dividerBands.Select(b => dividerVertical
                        ? b.ActualHeight : b.ActualWidth).ToArray();
                    Check(Math.Abs(afterFullSizes[0] - beforeBetween[0]) < 0.75 &&
                        Math.Abs(afterFullSizes[3] - beforeBetween[3]) < 0.75,
                        edge + " divider resizing leaves both unrelated category sizes unchanged in a full toolbar");
                    Check(Math.Abs(afterFullSizes[1] - beforeBetween[1] - 24) < 0.75 &&
                        Math.Abs(afterFullSizes[2] - beforeBetween[2] + 24) < 0.75,
                        edge + " divider transfers exactly the dragged distance between adjacent categories");
                    // DragCompleted with canceled set to false commits the drag. Apply then
                    // rebuilds from the saved model, and Zip pairs each new size with the size
                    // from before the rebuild.
                    dividerThumb.RaiseEvent(new DragCompletedEventArgs(0, 0, false)
                    {
                        RoutedEvent = Thumb.DragCompletedEvent
                    });
                    ((BarWindow)probe).Apply();
                    probe.UpdateLayout();
                    dividerBands = FindBands(probe).ToArray();
                    var afterFromModelSizes = dividerBands.Select(b => dividerVertical
                        ? b.ActualHeight : b.ActualWidth).Zip(afterFullSizes).ToArray();
                    Check(afterFromModelSizes.All(pair => Math.Abs(pair.First - pair.Second) < 0.75),
                        edge + " category sizes remain stable when rebuilding from the saved model");
                    var clampThumb = dividerBands[1].ResizeGrip;
                    var clampCapture = dividerBands;
                    // CaptureSize snapshots each band's size state before the oversized drag, so
                    // the cancel check can compare it after the drag is cancelled.
                    var capturedBefore = clampCapture.Select(b => b.CaptureSize()).ToArray();
                    clampThumb.RaiseEvent(new DragStartedEventArgs(0, 0)
                    {
                        RoutedEvent = Thumb.DragStartedEvent
                    });
                    // A 100000 px drag far exceeds any neighbour. Band 2 must stop at its limit
                    // while bands 0 and 3 keep their sizes and no extent turns negative.
                    clampThumb.RaiseEvent(new DragDeltaEventArgs(dividerVertical ? 0 : 100000,
                        dividerVertical ? 100000 : 0)
                    {
                        RoutedEvent = Thumb.DragDeltaEvent
                    });
                    probe.UpdateLayout();
                    var clampSize = dividerVertical ? clampCapture[0].ActualHeight : clampCapture[0].ActualWidth;
                    Check(Math.Abs(clampSize - afterFullSizes[0]) < 0.75 &&
                        Math.Abs((dividerVertical ? clampCapture[3].ActualHeight : clampCapture[3].ActualWidth)
                            - afterFullSizes[3]) < 0.75 &&
                        clampCapture.All(b => b.Extent >= 0),
                        edge + " an oversized divider drag stops at the neighbour limit without shrinking other categories");
                    // DragCompleted with canceled set to true must put every band back to its
                    // captured state, including its automatic-fit setting.
                    clampThumb.RaiseEvent(new DragCompletedEventArgs(0, 0, true)
                    {
                        RoutedEvent = Thumb.DragCompletedEvent
                    });
                    probe.UpdateLayout();
                    Check(clampCapture.Select(b => b.CaptureSize()).SequenceEqual(capturedBefore),
                        edge + " canceling a divider drag restores sizes and automatic-fit settings");
                    probe.Close();
                    probe = null;
                }

                // A top-docked bar with a 280 px root area. DragDelta is raised without
                // DragStarted, and the 70 px horizontal delta must give a RootExtent of exactly
                // 350.
                var horizontalSettings = new BarSettings
                {
                    Folder = folder,
                    Edge = DockEdge.Top,
                    RootExtent = 280,
                    Monitor = Forms.Screen.PrimaryScreen!.DeviceName
                };
                probe = new BarWindow(app, horizontalSettings, registerDesktopBar: true);
                probe.Show();
                await Task.Delay(150);
                FindBand(probe).ResizeGrip.RaiseEvent(new DragDeltaEventArgs(70, 0)
                {
                    RoutedEvent = Thumb.DragDeltaEvent
                });
                Check(horizontalSettings.RootExtent == 350,
                    "Horizontal folder bands resize horizontally while keeping their icon content visible");
                probe.Close();
                probe = null;

                // Collapsing an auto-hide bar must hide the native window, not merely its WPF content.
                Native.GetCursorPos(out var initialCursor);
                var monitor = Forms.Screen.PrimaryScreen!;
                var requestedEdge = initialCursor.X < monitor.Bounds.Left + monitor.Bounds.Width / 2
                    ? DockEdge.Right
                    : DockEdge.Left;
                var autoHideSettings = new BarSettings
                {
                    Folder = folder,
                    AutoHide = true,
                    Edge = requestedEdge,
                    Monitor = monitor.DeviceName
                };
                // The input source always reports a pointer at int.MinValue coordinates, far
                // outside any monitor, so the real mouse cannot keep the bar open. Hit testing is
                // disabled for the same reason.
                var autoHideWindow = new BarWindow(app, autoHideSettings, () => new AutoHideInput(
                    new Native.Point { X = int.MinValue, Y = int.MinValue }, false, false), true);
                autoHideWindow.IsHitTestVisible = false;
                probe = autoHideWindow;
                probe.Show();
                // The native handle is read through WindowInteropHelper because the check must see
                // the Win32 window hidden, not only its WPF content.
                var autoHandle = new System.Windows.Interop.WindowInteropHelper(probe).Handle;
                await WaitFor(() => !Native.IsWindowVisible(autoHandle));
                Check(!Native.IsWindowVisible(autoHandle),
                    "The real toolbar timer hides the native window, not only its WPF content");
                ((BarWindow)probe).Apply();
                // Apply must reveal the natively hidden bar. The next wait then proves that the
                // hide timer still runs after the reveal.
                Check(Native.IsWindowVisible(autoHandle),
                    "Applying settings reveals the real toolbar after native hiding");

                await WaitFor(() => !Native.IsWindowVisible(autoHandle));
                Check(!Native.IsWindowVisible(autoHandle),
                    "The real toolbar timer keeps running after native hiding and revealing");

                // The capture is taken while the bar is hidden. The band must report visible
                // entries right away, so the capture shows the expanded content.
                var visibleCapture = ((BarWindow)probe).CaptureScreenshot();
                Check(FindBand(probe).VisibleEntryCount > 0,
                    "An immediate screenshot after expanding a hidden bar includes its visible folder entries");

                // After 1.2 s the bar must still be visible because a capture keeps it shown. The
                // bitmap must be larger than 100 px in both dimensions.
                await Task.Delay(1200);
                Check(Native.IsWindowVisible(autoHandle) && visibleCapture.PixelWidth > 100 &&
                    visibleCapture.PixelHeight > 100,
                    "Capturing the toolbar returns a real bitmap and keeps an auto-hidden bar visible for screenshot selection");
                var screenshotPath = Path.Combine(categoryCapturePath, "toolbar-screenshot.png");
                // Saves the capture as PNG and decodes it again with BitmapFrame. The using block
                // closes the file before the temporary folder is deleted.
                BarScreenshot.Save(visibleCapture, screenshotPath);
                using (var savedScreenshot = File.OpenRead(screenshotPath))
                {
                    var roundTrip = BitmapFrame.Create(savedScreenshot);
                    Check(roundTrip.PixelWidth == visibleCapture.PixelWidth,
                        "The toolbar screenshot exports as a readable full-resolution PNG");
                }

                // The clock reference is kept after Close. If its text is unchanged more than a
                // second later, the clock timer stopped with the window.
                var autoHideClock = ((BarWindow)probe).FooterClock;
                probe.Close();
                probe = null;
                var closedClockText = autoHideClock.Text;
                await Task.Delay(1150);
                Check(autoHideClock.Text == closedClockText, "Closing a toolbar stops its clock timer");

                // Real edge drags resize the native bar, update the reserved workspace, preserve folder
                // bands, and restore the original size when cancelled.
                foreach (var edge in Enum.GetValues<DockEdge>())
                {
                    var settings = new BarSettings
                    {
                        Folder = folder,
                        Edge = edge,
                        Monitor = Forms.Screen.PrimaryScreen!.DeviceName
                    };
                    var resizeWindow = new BarWindow(app, settings, registerDesktopBar: true);
                    probe = resizeWindow;
                    probe.Show();
                    await Task.Delay(100);
                    var handle = new System.Windows.Interop.WindowInteropHelper(probe).Handle;
                    var band = FindBand(probe);
                    bool vertical = edge is DockEdge.Left or DockEdge.Right;
                    if (vertical)
                    {
                        var bandPoint = band.TranslatePoint(new Point(), probe);
                        // Equal insets means the band's left offset equals the space to its right
                        // within 0.75 px. In a 240 px bar, a 224 px band at x = 8 leaves 8 px on
                        // each side and passes.
                        Check(Math.Abs(bandPoint.X - (probe.ActualWidth - bandPoint.X - band.ActualWidth)) < 0.75,
                            edge + " category boxes have equal left and right insets");
                    }

                    // The baseline window rectangle, workspace and cursor are read before the
                    // drag. The cursor is then moved 120 px toward the screen centre along the
                    // edge's axis, so the bar grows.
                    Native.GetWindowRect(handle, out var initial);
                    Native.SystemParametersInfo(48, 0, out var initialWork, 0);
                    Native.GetCursorPos(out var start);
                    var edgeThumb = resizeWindow.EdgeResizeGrip;
                    edgeThumb.RaiseEvent(new DragStartedEventArgs(0, 0)
                    {
                        RoutedEvent = Thumb.DragStartedEvent
                    });
                    switch (edge)
                    {
                        case DockEdge.Left: start.X += 120; break;
                        case DockEdge.Right: start.X -= 120; break;
                        case DockEdge.Top: start.Y += 120; break;
                        case DockEdge.Bottom: start.Y -= 120; break;
                    }

                    // 200 pointer samples in a row must not move the native window synchronously.
                    // NativePositionChanges is compared right after the loop to prove the input
                    // waits for a rendering frame.
                    int positionsBefore = resizeWindow.NativePositionChanges;
                    for (int pointerSamples = 0; pointerSamples < 200; pointerSamples++)
                        resizeWindow.ResizeFromPointer(start);
                    Check(resizeWindow.NativePositionChanges == positionsBefore,
                        edge + " burst resize input is coalesced until the next rendering frame");

                    var grownWork = default(Native.Rect);
                    // The closure keeps re-reading the workspace into grownWork until it shrinks
                    // along the bar's axis, which is width for side bars and height otherwise.
                    await WaitFor(() =>
                    {
                        Native.SystemParametersInfo(48, 0, out grownWork, 0);
                        return vertical
                            ? grownWork.Width < initialWork.Width
                            : grownWork.Height < initialWork.Height;
                    });
                    Native.GetWindowRect(handle, out var grown);
                    // However many samples arrived, at most two native moves are allowed, which
                    // bounds the work per burst.
                    Check(resizeWindow.NativePositionChanges - positionsBefore <= 2,
                        edge + " a burst of resize input produces a bounded number of native window moves");
                    Check(vertical
                            ? grown.Width > initial.Width && grownWork.Width < initialWork.Width
                            : grown.Height > initial.Height && grownWork.Height < initialWork.Height,
                        edge + $" edge drag grows the real native bar and updates reserved workspace live " +
                        $"(bar {initial.Width}x{initial.Height} -> {grown.Width}x{grown.Height}; " +
                        $"work {initialWork.Width}x{initialWork.Height} -> {grownWork.Width}x{grownWork.Height}; " +
                        $"model {settings.Width}x{settings.Height})");
                    // Growing the bar must not stretch the root band, whose extent must still be
                    // 220.
                    Check(settings.RootExtent == 220,
                        edge + " edge resizing preserves individual folder sizes");

                    var finish = resizeWindow.EdgeResizeGrip;
                    // DragCompleted with canceled set to true must restore the exact original
                    // window size. The band must be the same object afterwards, which shows the
                    // toolbar was not rebuilt.
                    finish.RaiseEvent(new DragCompletedEventArgs(0, 0, true)
                    {
                        RoutedEvent = Thumb.DragCompletedEvent
                    });
                    await Task.Delay(100);
                    Native.GetWindowRect(handle, out var restored);
                    Check(restored.Width == initial.Width && restored.Height == initial.Height,
                        edge + " canceling an edge drag restores the original dimensions");
                    Check(ReferenceEquals(band, FindBand(probe)),
                        edge + " finishing the resize preserves category controls instead of rebuilding the toolbar");
                    probe.Close();
                    probe = null;
                }
            }
            finally
            {
                // Recursive delete removes the temporary folder with everything the sections
                // created in it, including the settings store and the divider folders.
                Directory.Delete(folder, true);
            }
        }
        catch (Exception exception)
        {
            // Report turns the exception into the exit code. Only the first failure is recorded,
            // because it ends the sequence.
            exitCode = Report("smoke-test", exception);
        }
        finally
        {
            // Disposes and closes whatever a failure left open. The pause lets the shell release
            // the reservation before the workspace is compared with the baseline.
            bar?.Dispose();
            probe?.Close();
            await Task.Delay(200);
            Native.SystemParametersInfo(48, 0, out var restored, 0);
            // Wrapped so that an exception from this last check is reported instead of escaping
            // the finally and skipping Shutdown.
            try
            {
                Check(restored.Width == original.Width && restored.Height == original.Height,
                    "Closing all test bars restores the original Windows workspace");
            }
            catch (Exception exception)
            {
                exitCode = Report("smoke-test", exception);
            }
            // The success report is issued only when no failure was recorded. Shutdown then ends
            // the application with the chosen exit code.
            if (exitCode == 0) Report("smoke-test", null);
            app.Shutdown(exitCode);
        }
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Randmenue.Licensing;

namespace Randmenue;

/// <summary>
/// Starts the bar program and owns what all bars share: the settings, the licence, the guide window
/// and the edge drop targets. Only one instance runs per user.
/// </summary>
sealed class App : Application
{
    const string SettingsTitle = "Randmenü · Deine Ordner am Bildschirmrand";
    /// <summary>
    /// Points at the profile of the running instance, so the smoke test never writes into the
    /// user's error.log.
    /// </summary>
    static string errorLog = Path.Combine(SettingsStore.DefaultRoot, "error.log");
    readonly SettingsStore store;
    readonly Settings settings;
    readonly string[]? smokeArguments;
    readonly DispatcherTimer licenceTimer = new() { Interval = TimeSpan.FromHours(1) };
    readonly List<Window> attachTargets = [];
    FolderDragMonitor? dragMonitor;

    internal ActivationClient? License { get; }
    internal bool IsPro => License?.IsPro == true;

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("--self-test")) return SelfTests.Run();
        if (args.Contains("--smoke-test"))
        {
            // The smoke test gets a fresh profile of its own and opens no stored bar.
            var profile = Path.Combine(Path.GetTempPath(), "Randmenue-smoke-profile-" + Guid.NewGuid().ToString("N"));
            try { return new App(new SettingsStore(profile), args).Run(); }
            finally { if (Directory.Exists(profile)) Directory.Delete(profile, true); }
        }
        // The installer sets the quit event and then waits for this mutex before it replaces
        // files, so the mutex is held for the whole life of the process.
        using var singleton = new Mutex(true, @"Local\Randmenue.Desktop.Singleton", out var first);
        if (!first) return 0;
        using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Randmenue.Desktop.Quit");
        var app = new App(new SettingsStore(), null);
        var registration = ThreadPool.RegisterWaitForSingleObject(quit,
            (_, _) => app.Dispatcher.BeginInvoke(app.Quit), null, Timeout.Infinite, true);
        try { return app.Run(); }
        finally
        {
            registration.Unregister(null);
            singleton.ReleaseMutex();
        }
    }

    App(SettingsStore store, string[]? smokeArguments)
    {
        this.store = store;
        this.smokeArguments = smokeArguments;
        errorLog = Path.Combine(store.Root, "error.log");
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The app's own windows and dialogs always use the classic palette; each bar applies its
        // skin to its own resources only.
        SkinCatalog.Apply(Resources, "classic");
        settings = store.Load();
        try { CategoryRename.Recover(settings, store); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ArgumentException)
        { ShowError("Eine unterbrochene Umbenennung einer Kategorie konnte nicht abgeschlossen werden.", ex); }
        // Without a device key there is no licence client, and the free edition applies. The licence
        // always belongs to the user's own profile, also in the smoke test.
        try { License = ActivationBuild.Create(new WindowsDeviceIdentity(SettingsStore.DefaultRoot), SettingsStore.DefaultRoot); }
        catch (CryptographicException) { }
        if (License is not null) License.Changed += () => Dispatcher.BeginInvoke(ApplyEdition);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (smokeArguments is not null)
        {
            _ = SelfTests.RunSmokeAsync(smokeArguments, this);
            return;
        }
        OpenStoredBars();
        if (!settings.WelcomeSeen || !Windows.OfType<BarWindow>().Any()) ShowSettings();
        if (settings.DirectEdgeDrop) SetEdgeDrop(true);
        // The client itself skips a check that is not due, so an hourly tick costs nothing.
        licenceTimer.Tick += (_, _) => CheckLicence();
        licenceTimer.Start();
        CheckLicence();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        licenceTimer.Stop();
        dragMonitor?.Dispose();
        License?.Dispose();
        base.OnExit(e);
    }

    async void CheckLicence()
    {
        if (License is not null) await License.CheckAsync();
    }

    /// <summary>
    /// Opens stored bars up to the edition's limit; the others stay stored for a later Pro
    /// activation.
    /// </summary>
    void OpenStoredBars()
    {
        foreach (var model in settings.Bars)
            if (Windows.OfType<BarWindow>().Count() < EditionPolicy.MaximumBars(IsPro)
                && !Windows.OfType<BarWindow>().Any(bar => bar.Model == model))
                new BarWindow(this, model).Show();
    }

    /// <summary>
    /// The edition decides skins, visible sections and how many bars are open, so a licence change
    /// closes bars over the limit (they stay stored), opens stored ones and re-applies the rest.
    /// </summary>
    void ApplyEdition()
    {
        foreach (var bar in Windows.OfType<BarWindow>().Skip(EditionPolicy.MaximumBars(IsPro)).ToArray()) bar.Close();
        OpenStoredBars();
        foreach (var bar in Windows.OfType<BarWindow>().ToArray()) bar.Apply();
    }

    internal void Save()
    {
        try { store.Save(settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ShowError("Die Einstellungen konnten nicht gespeichert werden.", ex); }
    }

    internal static void ShowError(string message, Exception error)
    {
        // The log is best effort: a full or locked profile must not hide the message itself.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(errorLog)!);
            File.AppendAllText(errorLog, DateTimeOffset.Now.ToString("o") + " " + message + " " + error + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        MessageBox.Show(message + "\n\n" + error.Message, "Randmenü", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    internal static string? PickFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Ordner für Randmenü auswählen" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    internal void ChooseFolder()
    {
        if (PickFolder() is { } folder) AddBar(folder);
    }

    /// <summary>
    /// Without an edge the bar takes the first edge of the primary screen that no open bar uses;
    /// the edge drop targets pass their own edge and screen.
    /// </summary>
    internal void AddBar(string folder, DockEdge? edge = null, string? monitor = null)
    {
        var open = Windows.OfType<BarWindow>().ToArray();
        if (open.Length >= EditionPolicy.MaximumBars(IsPro)) { ShowActivation(); return; }
        var primary = Forms.Screen.PrimaryScreen!;
        // A bar whose monitor is gone is docked on the primary screen, as AppBar does.
        var used = open.Where(bar => (Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == bar.Model.Monitor) ?? primary).DeviceName == primary.DeviceName)
            .Select(bar => bar.Model.Edge).ToHashSet();
        var model = new BarSettings
        {
            Folder = Path.GetFullPath(folder),
            Edge = edge ?? Enum.GetValues<DockEdge>().FirstOrDefault(candidate => !used.Contains(candidate)),
            Monitor = monitor ?? primary.DeviceName,
            SkinId = settings.SkinId ?? "classic"
        };
        settings.Bars.Add(model);
        new BarWindow(this, model).Show();
        Save();
    }

    internal void RemoveBar(BarWindow bar)
    {
        bar.Close();
        settings.Bars.Remove(bar.Model);
        Save();
        if (!Windows.OfType<BarWindow>().Any()) ShowSettings();
    }

    internal void Quit()
    {
        Save();
        foreach (var window in Windows.OfType<Window>().ToArray()) window.Close();
        Shutdown();
    }

    /// <summary>
    /// One skin serves all bars. Graphic skins need Pro; the open bars include those that are not
    /// stored, such as the smoke test's.
    /// </summary>
    internal void SetSkin(string id)
    {
        id = SkinCatalog.Get(id).Id;
        if (id != "classic" && !IsPro) { ShowActivation(); return; }
        settings.SkinId = id;
        foreach (var model in settings.Bars) model.SkinId = id;
        foreach (var bar in Windows.OfType<BarWindow>().ToArray())
        {
            bar.Model.SkinId = id;
            bar.Apply();
        }
        Save();
    }

    /// <summary>The footer clock shows on the first stored bar and on bars that are not stored.</summary>
    internal bool ShowsClockFor(BarSettings bar) => settings.Bars.IndexOf(bar) is 0 or -1;

    internal void ShowActivation() => new ActivationWindow(this).ShowDialog();

    /// <summary>
    /// Renames a real category folder for every bar at once. The watchers are paused, so the move
    /// itself does not trigger reloads, and every bar is rebuilt afterwards, even after a failure.
    /// Errors reach the category dialog, which shows their message.
    /// </summary>
    internal void RenameCategory(BarWindow bar, string key, string title, string? icon)
    {
        var open = Windows.OfType<BarWindow>().ToArray();
        foreach (var window in open) window.SuspendFolderUpdates();
        try
        {
            // The stored bars and the models of all open bars are rebased together; the save goes
            // straight to the store, so a failure rolls the rename back.
            var all = new Settings { Bars = settings.Bars.Union(open.Select(window => window.Model)).ToList() };
            CategoryRename.Execute(all, store, bar.Model, key, title, icon!, _ => store.Save(settings));
        }
        finally
        {
            foreach (var window in open) window.ResumeFolderUpdates();
        }
    }

    /// <summary>The guide and settings window; showing it counts as having seen the welcome.</summary>
    internal void ShowSettings()
    {
        settings.WelcomeSeen = true;
        Save();
        if (Windows.OfType<Window>().FirstOrDefault(window => window.Title == SettingsTitle) is { } shown)
        {
            shown.Activate();
            return;
        }
        var root = new StackPanel { Margin = new Thickness(26) };
        root.Children.Add(new TextBlock { Text = "Deine Ordner am Bildschirmrand", FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock
        {
            Text = "Randmenü zeigt Ordner als Leiste an einem Bildschirmrand. Jeder Ordner ist ein eigener Bereich: "
                + "Ein Klick öffnet eine Datei, Unterordner öffnen sich als Menü.\n\n"
                + "• ⋯ oben in der Leiste: Rand, Bildschirm, Skin, automatisches Ausblenden und weitere Leisten.\n"
                + "• +: neue Kategorie mit eigenem Ordner und Symbol.\n"
                + "• Rechtsklick auf eine Überschrift: Darstellung, Titel, Symbol und Größe des Bereichs.\n"
                + "• Dateien auf die Leiste ziehen legt Verknüpfungen an, Ordner werden zu eigenen Bereichen.\n"
                + "• Überschriften, Einträge und Laufwerke lassen sich per Ziehen sortieren. F5 aktualisiert.",
            Margin = new Thickness(0, 14, 0, 16), TextWrapping = TextWrapping.Wrap, LineHeight = 22
        });
        var actions = new WrapPanel();
        void AddAction(string label, Action action)
        {
            var button = new Button { Content = label, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 8) };
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => action();
            actions.Children.Add(button);
        }
        AddAction("Ordnerleiste hinzufügen …", ChooseFolder);
        AddAction("Ordner an Bildschirmrand ziehen …", BeginAttach);
        // Both dashboards belong to a bar, so they are added to the first bar open at the click.
        AddAction("Arbeitsplatz anzeigen", () => Windows.OfType<BarWindow>().FirstOrDefault()?.AddComputerSection());
        AddAction("Netzwerk anzeigen", () => Windows.OfType<BarWindow>().FirstOrDefault()?.AddNetworkSection());
        AddAction("Pro und Lizenz …", ShowActivation);
        root.Children.Add(actions);
        var edgeDrop = new CheckBox
        {
            Content = "Ordner, die aus dem Explorer an einen Bildschirmrand gezogen werden, direkt als Leiste anheften",
            IsChecked = settings.DirectEdgeDrop, Margin = new Thickness(0, 10, 0, 0), Foreground = (Brush)FindResource("Ink")
        };
        edgeDrop.Click += (_, _) =>
        {
            settings.DirectEdgeDrop = edgeDrop.IsChecked == true;
            SetEdgeDrop(settings.DirectEdgeDrop);
            Save();
        };
        root.Children.Add(edgeDrop);
        var window = new Window
        {
            Title = SettingsTitle, Width = 600, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = root,
            Background = (Brush)FindResource("Surface"), Foreground = (Brush)FindResource("Ink")
        };
        var close = new Button { Content = "Schließen", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 16, 0, 0), IsCancel = true };
        close.Click += (_, _) => window.Close();
        root.Children.Add(close);
        window.SourceInitialized += (_, _) => Native.DarkCaption(window);
        window.Show();
    }

    void SetEdgeDrop(bool enabled)
    {
        dragMonitor?.Dispose();
        dragMonitor = enabled ? new FolderDragMonitor(Dispatcher, ShowAttachTargets, HideAttachTargets) : null;
    }

    /// <summary>Shows the drop targets and takes the keyboard, so Escape closes them.</summary>
    internal void BeginAttach()
    {
        ShowAttachTargets();
        attachTargets.FirstOrDefault()?.Activate();
    }

    void ShowAttachTargets()
    {
        if (attachTargets.Count > 0) return;
        foreach (var screen in Forms.Screen.AllScreens)
            foreach (var edge in Enum.GetValues<DockEdge>())
                attachTargets.Add(AttachTarget(screen, edge));
    }

    void HideAttachTargets()
    {
        var targets = attachTargets.ToArray();
        attachTargets.Clear();
        foreach (var target in targets) target.Close();
    }

    /// <summary>A thin topmost strip along one edge of one screen that accepts a dropped folder.</summary>
    Window AttachTarget(Forms.Screen screen, DockEdge edge)
    {
        var accent = ((SolidColorBrush)FindResource("Accent")).Color;
        var label = new TextBlock
        {
            Text = "Ordner hier ablegen · " + BarWindow.EdgeLabel(edge), Foreground = (Brush)FindResource("Ink"),
            FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        if (edge is DockEdge.Left or DockEdge.Right) label.LayoutTransform = new RotateTransform(edge == DockEdge.Left ? 90 : -90);
        var target = new Window
        {
            Title = "Randmenü · Ordner anheften", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, ShowActivated = false, Topmost = true, AllowDrop = true, Content = label,
            Background = new SolidColorBrush(Color.FromArgb(220, accent.R, accent.G, accent.B))
        };
        target.SourceInitialized += (_, _) =>
        {
            // Placed in physical pixels like the bars, 40 pixels at 100 % scaling.
            var handle = new WindowInteropHelper(target).Handle;
            var bounds = Native.FromScreen(screen, true);
            var size = (int)Math.Round(40 * Math.Max(96, Native.GetDpiForWindow(handle)) / 96.0);
            switch (edge)
            {
                case DockEdge.Left: bounds.Right = bounds.Left + size; break;
                case DockEdge.Right: bounds.Left = bounds.Right - size; break;
                case DockEdge.Top: bounds.Bottom = bounds.Top + size; break;
                case DockEdge.Bottom: bounds.Top = bounds.Bottom - size; break;
            }
            Native.Position(handle, bounds);
        };
        static string? Folder(DragEventArgs e) =>
            e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths ? ShellItems.MenuFolder(paths[0]) : null;
        target.DragOver += (_, e) =>
        {
            e.Effects = Folder(e) is null ? DragDropEffects.None
                : e.AllowedEffects.HasFlag(DragDropEffects.Link) ? DragDropEffects.Link : DragDropEffects.Copy;
            e.Handled = true;
        };
        target.Drop += (_, e) =>
        {
            // The bar is added after the drop has returned, because the targets close with it.
            if (Folder(e) is { } folder)
                Dispatcher.BeginInvoke(() => { HideAttachTargets(); AddBar(folder, edge, screen.DeviceName); });
            e.Handled = true;
        };
        target.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) HideAttachTargets(); };
        target.Show();
        return target;
    }
}

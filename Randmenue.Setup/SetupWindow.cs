using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Randmenue.Setup;

/// <summary>
/// The setup window for an install, update or repair, or for an uninstall, in the plain system
/// look (the installer has no skins). The engine runs off the UI thread and reports through
/// Report.
/// </summary>
internal sealed class SetupWindow : Window
{
    private readonly ProgressBar bar = new() { Height = 8, Maximum = 100, Margin = new Thickness(0, 20, 0, 8) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 38 };
    private bool running, finished;

    /// <summary>0 after a successful run; 1 after a failure or when closed without running.</summary>
    internal int ExitCode { get; private set; } = 1;

    internal SetupWindow(InstallerEngine engine, Options options, string folder, Installed? installed)
    {
        var uninstall = options.Uninstall;
        // Running this version over an installation of the same version is a repair.
        var action = uninstall ? "Entfernen" : installed == null ? "Installieren"
            : installed.Version == Product.Version ? "Reparieren" : "Aktualisieren";
        Title = uninstall ? "Randmenü entfernen" : "Randmenü Setup";
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock
        {
            Text = action switch
            {
                "Entfernen" => "Randmenü entfernen",
                "Installieren" => "Randmenü " + Product.Version + " installieren",
                "Reparieren" => "Randmenü " + Product.Version + " reparieren",
                _ => "Randmenü auf " + Product.Version + " aktualisieren"
            },
            FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(new TextBlock
        {
            Text = action switch
            {
                "Entfernen" => "Programmdateien, Verknüpfungen und Autostart werden aus " + folder + " entfernt. Deine Ordner und Dateien bleiben erhalten.",
                "Installieren" => "Randmenü wird nur für dein Benutzerkonto installiert; Administratorrechte sind nicht nötig.",
                "Reparieren" => "Programmdateien, Verknüpfungen und Windows-Einträge werden neu eingerichtet. Deine Einstellungen bleiben erhalten.",
                _ => "Installiert ist Version " + installed!.Version + ". Deine Einstellungen bleiben erhalten."
            },
            Foreground = SystemColors.GrayTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 18)
        });

        var choices = new StackPanel();
        TextBox? folderBox = null;
        CheckBox? desktop = null, startup = null, reset = null;
        if (uninstall)
        {
            reset = new CheckBox { Content = "Einstellungen zurücksetzen", IsChecked = options.ResetSettings };
            choices.Children.Add(reset);
            choices.Children.Add(new TextBlock { Text = "Löscht die gespeicherten Leisten und Einstellungen in %LOCALAPPDATA%\\Randmenue.", Foreground = SystemColors.GrayTextBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 2, 0, 0) });
        }
        else
        {
            // An update or repair always uses the installed folder, so it can't be changed then.
            folderBox = new TextBox { Text = folder, Padding = new Thickness(4), IsReadOnly = installed != null };
            var browse = new Button { Content = "Durchsuchen …", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0), IsEnabled = installed == null };
            browse.Click += (_, _) =>
            {
                var dialog = new OpenFolderDialog { Title = "Programmordner auswählen" };
                if (dialog.ShowDialog(this) == true) folderBox.Text = dialog.FolderName;
            };
            var row = new DockPanel();
            DockPanel.SetDock(browse, Dock.Right);
            row.Children.Add(browse); row.Children.Add(folderBox);
            choices.Children.Add(new TextBlock { Text = "Programmordner", Margin = new Thickness(0, 0, 0, 4) });
            choices.Children.Add(row);
            desktop = new CheckBox { Content = "Verknüpfung auf dem Desktop", IsChecked = options.Desktop, Margin = new Thickness(0, 14, 0, 0) };
            startup = new CheckBox { Content = "Mit Windows starten", IsChecked = options.Startup, Margin = new Thickness(0, 8, 0, 0) };
            choices.Children.Add(desktop); choices.Children.Add(startup);
        }
        root.Children.Add(choices);
        root.Children.Add(bar);
        root.Children.Add(status);

        var start = new Button { Content = action, IsDefault = true, MinWidth = 110, Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        start.Click += async (_, _) =>
        {
            if (finished) { Close(); return; }
            var target = folderBox?.Text.Trim() ?? folder;
            if (target.Length == 0) { status.Text = "Bitte einen Programmordner angeben."; return; }
            bool withDesktop = desktop?.IsChecked == true, withStartup = startup?.IsChecked == true, withReset = reset?.IsChecked == true;
            running = true; start.IsEnabled = choices.IsEnabled = false;
            status.Foreground = SystemColors.ControlTextBrush;
            try
            {
                await Task.Run(() =>
                {
                    if (uninstall) engine.Uninstall(target, withReset);
                    else engine.Install(target, withDesktop, withStartup);
                });
                // The engine's last report, queued before this continuation, already shows the
                // success text.
                bar.Value = 100;
                ExitCode = 0;
            }
            catch (Exception ex)
            {
                // The engine has logged the error and rolled back its changes.
                status.Text = ex.Message;
                status.Foreground = Brushes.Firebrick;
            }
            running = false; finished = true;
            start.Content = "Schließen"; start.IsEnabled = true;
        };
        root.Children.Add(start);
        // Closing mid-run would end the process halfway through the changes.
        Closing += (_, e) => e.Cancel = running;
        Content = root;
    }

    /// <summary>
    /// Called by the engine on its worker thread, so the update is passed to the dispatcher.
    /// </summary>
    internal void Report(ProgressInfo info) => Dispatcher.InvokeAsync(() =>
    {
        bar.Value = info.Percent;
        status.Text = info.Message;
    });
}

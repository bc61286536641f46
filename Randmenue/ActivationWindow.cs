/*
 * Builds a dialog entirely in code for the Pro license, with explanatory text, a key box, a status
 * line and three buttons. Each button runs one license operation against app.License. Every
 * operation goes through one local async routine. That routine disables all inputs, awaits the
 * matching license call, maps the returned ActivationResult to a status message, and then
 * re-enables controls from the app's current state. Button availability is read from app.IsPro and
 * License.IsConfigured both at construction and after every operation, so the window follows any
 * state change the license calls make.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Randmenue;

sealed class ActivationWindow : Window
{
    internal ActivationWindow(App app)
    {
        Title = "Randmenü · Pro und Lizenz"; Width = 550; SizeToContent = SizeToContent.Height; MinWidth = 450; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Caption styling is hooked to SourceInitialized because the native window handle exists
        // only from that event on.
        SourceInitialized += (_, _) => Native.DarkCaption(this);
        // FindResource throws if the Surface, Ink or Muted brush cannot be found in the resource
        // lookup chain.
        Background = (Brush)FindResource("Surface");
        Foreground = (Brush)FindResource("Ink");
        var root = new StackPanel { Margin = new Thickness(26) };
        root.Children.Add(new TextBlock { Text = app.IsPro ? "Randmenü Pro ist aktiviert" : "Mehr Platz mit Randmenü Pro", FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = "Free: eine Leiste und bis zu drei Ordnerbereiche.\nPro: bis zu vier Leisten, zusätzliche Ordnerbereiche, Arbeitsplatz und sechs Grafik-Skins.", Margin = new Thickness(0, 14, 0, 12), TextWrapping = TextWrapping.Wrap, LineHeight = 23 });
        root.Children.Add(new TextBlock { Text = "Einmalkauf mit dauerhafter Aktivierung für einen PC. Die erste Aktivierung benötigt Internet. Danach prüft Randmenü die Lizenz gelegentlich. Ist der Server nicht erreichbar, bleibt die aktivierte App nutzbar.", Foreground = (Brush)FindResource("Muted"), TextWrapping = TextWrapping.Wrap, LineHeight = 21 });
        root.Children.Add(new TextBlock { Text = "Lizenzschlüssel", Margin = new Thickness(0, 18, 0, 5) });
        root.Children.Add(new TextBlock { Text = "Zur Aktivierung werden dein Lizenzschlüssel und eine gerätegebundene Kennung an lizenz.brimeno.example übermittelt.", Foreground = (Brush)FindResource("Muted"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8) });
        var key = new TextBox { MinWidth = 360, Padding = new Thickness(8), MaxLength = 100 };
        System.Windows.Automation.AutomationProperties.SetName(key, "Pro-Lizenzschlüssel");
        root.Children.Add(key);
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12), Foreground = (Brush)FindResource("Muted") };
        var row = new WrapPanel();
        var activate = new Button { Content = "Pro aktivieren", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 8) };
        // Checking and deactivating only apply to an activated PC, so both buttons start enabled
        // only when the app is Pro.
        var check = new Button { Content = "Lizenz jetzt prüfen", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 8), IsEnabled = app.IsPro };
        var deactivate = new Button { Content = "Diesen PC deaktivieren", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 8), IsEnabled = app.IsPro };
        // A null License counts as unconfigured here as well, which disables activation and fills
        // the otherwise empty status line with an explanation.
        activate.IsEnabled = app.License?.IsConfigured ?? false;
        if (!activate.IsEnabled)
            message.Text = "Die Online-Aktivierung wird noch eingerichtet. Deine vorhandenen Einstellungen bleiben erhalten.";
        // The routine is async void so the click handlers can call it directly. The try has no
        // catch, so if a call throws, the finally block still restores the controls before the
        // exception leaves the routine.
        async void Operation(string operation)
        {
            // Returning here happens before any control is disabled, so the buttons keep whatever
            // state they had.
            if (app.License == null) return;
            // Deactivation asks for confirmation first, and any answer other than Yes leaves
            // everything untouched.
            if (operation == "deactivate" && MessageBox.Show(this, "Diesen PC deaktivieren und zu Free wechseln? Zusätzliche Leisten, Bereiche und Skins bleiben gespeichert. Ein dauerhaft offline bleibendes Gerät kann nach einem PC-Wechsel nicht aus der Ferne gesperrt werden.", "PC deaktivieren", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // All inputs stay disabled while the call is awaited, so a second operation cannot
            // start while one is still running.
            activate.IsEnabled = check.IsEnabled = deactivate.IsEnabled = key.IsEnabled = false;
            message.Text = "Verbindung zum Lizenzserver …";
            try
            {
                // Any operation string other than "activate" or "check" falls through to
                // deactivation.
                var result = operation == "activate" ? await app.License.ActivateAsync(key.Text)
                    : operation == "check" ? await app.License.CheckAsync(true)
                    : await app.License.DeactivateAsync();
                // Results that are not listed fall to the default arm, which words the outcome by
                // whether the app is still Pro after the call. For example, a check that yields
                // such a result while Pro reports that Pro stays active.
                message.Text = result switch
                {
                    Licensing.ActivationResult.Active => "Pro ist auf diesem PC dauerhaft aktiviert.",
                    Licensing.ActivationResult.Rejected => "Der Server hat diese Lizenz abgelehnt. Prüfe den Schlüssel und ob die Lizenz bereits auf einem anderen PC aktiviert ist.",
                    Licensing.ActivationResult.Deactivated => "Dieser PC ist deaktiviert. Deine Einstellungen bleiben gespeichert.",
                    Licensing.ActivationResult.NotConfigured => "Die Online-Aktivierung wird noch eingerichtet.",
                    _ => app.IsPro ? "Der Lizenzserver konnte nicht geprüft werden. Pro bleibt auf diesem PC aktiv." : "Die Aktivierung konnte nicht abgeschlossen werden. Bitte später erneut versuchen.",
                };
                // The key text is cleared only after a successful state change, so a rejected or
                // failed key stays in the box for correction.
                if (result == Licensing.ActivationResult.Active || result == Licensing.ActivationResult.Deactivated) key.Clear();
            }
            finally { key.IsEnabled = true; activate.IsEnabled = app.License.IsConfigured; check.IsEnabled = deactivate.IsEnabled = app.IsPro; }
        }
        activate.Click += (_, _) => Operation("activate");
        check.Click += (_, _) => Operation("check");
        deactivate.Click += (_, _) => Operation("deactivate");
        row.Children.Add(activate); row.Children.Add(check); row.Children.Add(deactivate);
        root.Children.Add(message); root.Children.Add(row);
        var close = new Button { Content = "Schließen", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 10, 0, 0) };
        // Closing only ends the dialog and changes no license state.
        close.Click += (_, _) => Close(); root.Children.Add(close);
        root.Children.Add(new TextBlock { Text = "© 2026 BrimeNo · Alle Rechte vorbehalten.", FontSize = 10, Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 12, 0, 0) });
        Content = root;
    }
}

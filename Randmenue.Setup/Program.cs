using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace Randmenue.Setup;

internal static class Program
{
    /// <summary>
    /// Exit codes: 0 done (or handed over to the temporary copy), 1 failed or closed without
    /// running, 2 invalid arguments.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        Options options;
        // int.Parse in Parse reports a bad number as FormatException or OverflowException; those
        // are invalid arguments too.
        try { options = Options.Parse(args); }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            if (!args.Contains("--silent", StringComparer.OrdinalIgnoreCase))
                MessageBox.Show(ex.Message, "Randmenü Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return 2;
        }
        // The process that started this worker must end first, so its exe in the installed
        // folder is no longer locked.
        if (options.WaitPid > 0)
            try { using var parent = Process.GetProcessById(options.WaitPid); parent.WaitForExit(); }
            catch (ArgumentException) { }

        SetupWindow? window = null;
        InstallerEngine? engine = null;
        string folder;
        Installed? installed;
        try
        {
            // The window does not exist yet; the engine reports only while it runs, which the
            // window starts itself.
            engine = new InstallerEngine(options, info => window?.Report(info));
            installed = engine.Detect();
            var exe = Environment.ProcessPath;
            // A running exe can't be deleted, so an uninstall started from the installed folder
            // hands over to a copy in a temporary folder and ends.
            if (options.Uninstall && !options.Worker && installed != null && exe != null
                && InstallerEngine.Same(Path.GetDirectoryName(exe)!, installed.Directory))
            {
                var temp = Path.Combine(Path.GetTempPath(), "Randmenue-Setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                var copy = Path.Combine(temp, Product.SetupName);
                File.Copy(exe, copy);
                // The working folder is the temporary one too: a worker whose current directory
                // lies in the installed folder would keep that folder from being removed.
                var start = new ProcessStartInfo(copy) { UseShellExecute = false, WorkingDirectory = temp };
                // Its folder values go as full paths, since the worker resolves them in the temporary folder.
                for (var i = 0; i < args.Length; i++)
                    start.ArgumentList.Add(i > 0 && args[i - 1].ToLowerInvariant() is "--dir" or "--sandbox" or "--log" ? Path.GetFullPath(args[i]) : args[i]);
                start.ArgumentList.Add("--worker");
                start.ArgumentList.Add("--wait-pid");
                start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
                Process.Start(start)?.Dispose();
                return 0;
            }
            // --repair sets nothing: without --dir it is an install over the installed folder.
            folder = options.Directory ?? installed?.Directory ?? engine.Paths.DefaultDirectory;
            // An update keeps the user's earlier choices unless a switch overrides them.
            options.Desktop = options.DesktopChoice ?? (installed == null || File.Exists(engine.Paths.ShortcutPaths[0]));
            options.Startup = options.StartupChoice ?? (installed == null || engine.StartupEnabled(installed.Directory));
        }
        catch (Exception ex)
        {
            // Install and Uninstall log their own errors; a failure before them is logged here.
            engine?.Log(ex.ToString());
            if (!options.Silent) MessageBox.Show(ex.Message, "Randmenü Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }

        if (options.Silent)
        {
            // The engine rolls back what it changed; the error is logged here too, since some
            // refusals come before the engine's own logged run. The exit code tells the caller.
            try
            {
                if (options.Uninstall) engine.Uninstall(folder, options.ResetSettings);
                else engine.Install(folder, options.Desktop, options.Startup);
                return 0;
            }
            catch (Exception ex) { engine.Log(ex.ToString()); return 1; }
        }

        // The application exists before the window, so the window becomes its main window.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        window = new SetupWindow(engine, options, folder, installed);
        app.Run(window);
        return window.ExitCode;
    }
}

/*
 * Installs, updates and uninstalls the program for the current user as one journaled transaction
 * that can be undone. Install and Uninstall first take a setup-wide mutex and then the application
 * lock. Next, Recover rolls back any run that was cut off, using its sibling workspace folder.
 * Every file or shortcut change then goes through Replace: it records the change in
 * transaction.json and moves any file it displaces into that workspace's backup folder. The
 * Add/Remove Programs key, the legacy key and the Run value are snapshotted when the journal is
 * created. On failure, Rollback replays the backups in reverse and restores those registry values.
 */
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace Randmenue.Setup;

/// <summary>
/// Each instance writes to one log file and keeps a running count of file mutations, which the test
/// options use to force an exit or an exception.
/// </summary>
internal sealed class InstallerEngine
{
    internal readonly SetupPaths Paths;
    private readonly Options options;
    private readonly Action<ProgressInfo> progress;
    private readonly string log;
    /// <summary>
    /// Counts completed Replace calls over the engine's lifetime. It is compared with
    /// options.CrashAfter and options.FailAfter.
    /// </summary>
    private int mutations;

    internal InstallerEngine(Options options, Action<ProgressInfo>? progress = null)
    {
        this.options = options;
        Paths = new SetupPaths(options);
        // A missing callback becomes a no-op, so Report never needs a null check.
        this.progress = progress ?? (_ => { });
        // Without an explicit LogPath, a new file stamped with the local start time is used, such
        // as setup-20240101-120000.log in the log directory.
        log = options.LogPath ?? Path.Combine(Paths.LogDirectory, "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log)!)!);
    }

    internal void Log(string text) => File.AppendAllText(log, DateTimeOffset.Now.ToString("o") + " " + text + Environment.NewLine);
    private void Report(int percent, string text) { Log(text); progress(new ProgressInfo(percent, text)); }
    internal static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    internal static bool Same(string a, string b) => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Resolves a path from a package, manifest or journal under root, and rejects empty, rooted
    /// and colon-containing names. The resolved path must start with root plus a separator, so
    /// "..\x" or "." (which resolve outside or to root itself) throw.
    /// </summary>
    internal static string FileIn(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':')) throw new InvalidDataException("Ungültiger Paketpfad.");
        var path = Path.GetFullPath(Path.Combine(root, relative));
        if (!path.StartsWith(Normalize(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ein Paketpfad verlässt den Installationsordner.");
        return path;
    }
    /// <summary>
    /// Walks from the path up to the volume root and throws on the first existing component marked
    /// as a reparse point. Components that do not exist yet are skipped, so a target that is not
    /// yet created still passes.
    /// </summary>
    private static void NoReparse(string path)
    {
        var current = Path.GetFullPath(path);
        while (current != null)
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Verknüpfte Datei- oder Verzeichnispfade werden für die Installation nicht verwendet: " + current);
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// An interrupted transaction wins over the registry. If the -Recovery key names a target that
    /// still has an incomplete journal, it is reported with version "0.0.0", non-legacy and no
    /// manifest. That lets ValidateTarget accept the folder and keeps the downgrade check from
    /// firing. Otherwise the new key is tried before the legacy key.
    /// </summary>
    internal Installed? Detect()
    {
        using (var pending = Registry.CurrentUser.OpenSubKey(Paths.RegistryKey + "-Recovery"))
        {
            if (pending?.GetValue("Target") is string t && HasPending(t)) return new Installed(Normalize(t), "0.0.0", false, null);
        }
        foreach (var candidate in new[] { (key: Paths.RegistryKey, legacy: false), (key: Paths.LegacyKey, legacy: true) })
        using (var key = Registry.CurrentUser.OpenSubKey(candidate.key))
        {
            if (key == null) continue;
            var root = (key.GetValue("InstallLocation") ?? key.GetValue("Inno Setup: App Path")) as string;
            // A product key without any install path is treated as corrupt rather than as "not
            // installed".
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidDataException("Der vorhandene Programmeintrag enthält keinen Installationspfad.");
            root = Normalize(root);
            // The manifest is optional here: a legacy entry never had one, a rollback may have
            // removed it, and a deleted one must not block the repair that Uninstall asks for.
            var manifest = ReadManifest(root, false);
            return new Installed(root, key.GetValue("DisplayVersion") as string ?? "0.0.0", candidate.legacy, manifest);
        }
        return null;
    }

    /// <summary>
    /// Looks for sibling workspace folders of root that hold a journal for this product and target
    /// that is not marked Completed. Journals that fail to parse are ignored, but I/O and reparse
    /// errors propagate.
    /// </summary>
    private static bool HasPending(string root)
    {
        var parent = Path.GetDirectoryName(Normalize(root));
        if (parent == null || !Directory.Exists(parent)) return false;
        foreach (var backup in Directory.EnumerateDirectories(parent, WorkspacePrefix(root) + "*"))
        {
            var marker = Path.Combine(backup, "transaction.json");
            if (!File.Exists(marker)) continue;
            try
            {
                NoReparse(marker);
                var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(marker), Product.Json);
                if (journal?.ProductId == Product.Id && Same(journal.Target, root) && !journal.Completed) return true;
            }
            catch (JsonException) { }
        }
        return false;
    }

    /// <summary>
    /// With required false, a missing manifest yields null. A present manifest must still match the
    /// product id and root, and every listed file name must pass FileIn.
    /// </summary>
    internal InstallManifest? ReadManifest(string root, bool required = true)
    {
        string path = Path.Combine(root, Product.ManifestName);
        if (!File.Exists(path))
        {
            if (required) throw new InvalidDataException("Die Randmenü-Installationsdaten fehlen. Bitte den aktuellen Installer zur Reparatur starten.");
            return null;
        }
        var manifest = JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(path), Product.Json) ?? throw new InvalidDataException("Installationsdaten sind beschädigt.");
        if (manifest.ProductId != Product.Id || !Same(manifest.Directory, root)) throw new InvalidDataException("Die Installationsdaten gehören nicht zu diesem Randmenü.");
        foreach (var file in manifest.Files) FileIn(root, file.Name);
        return manifest;
    }

    /// <summary>
    /// Rejects a drive root, the profile folder and well-known system or shell folders. For an
    /// update, the target must be the existing folder. For a fresh install it must be empty or
    /// missing, unless it has an unfinished transaction that Recover will roll back.
    /// </summary>
    internal void ValidateTarget(string root, Installed? installed)
    {
        root = Normalize(root);
        NoReparse(root);
        if (Same(root, Path.GetPathRoot(root)!) || Same(root, Paths.Profile)) throw new IOException("Bitte einen eigenen Programmordner auswählen.");
        var forbidden = new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Paths.Desktop, Paths.Programs };
        if (forbidden.Any(path => !string.IsNullOrWhiteSpace(path) && Same(root, path))) throw new IOException("Dieser Ordner kann nicht als Programmordner verwendet werden.");
        if (installed != null && !Same(root, installed.Directory)) throw new IOException("Ein Update verwendet den bestehenden Programmordner: " + installed.Directory);
        if (installed == null && Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any() && !HasPending(root)) throw new IOException("Bitte einen leeren, eigenen Programmordner auswählen. Vorhandene fremde Dateien werden nicht überschrieben.");
    }

    private static string Hash(string file) { using var f = File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant(); }

    /// <summary>
    /// Serializes one registry value so it can be stored in the journal. MultiString keeps its
    /// array in Strings with Text null, and Binary becomes Base64. Everything else is invariant
    /// text, and ExpandString stays unexpanded because of DoNotExpandEnvironmentNames.
    /// </summary>
    private static RegValue Value(RegistryKey key, string name)
    {
        var kind = key.GetValueKind(name);
        var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return new RegValue(name, (int)kind, kind switch
        {
            RegistryValueKind.MultiString => null!,
            RegistryValueKind.Binary => Convert.ToBase64String((byte[])value!),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)!
        }, kind == RegistryValueKind.MultiString ? (string[])value! : null);
    }
    /// <summary>
    /// Captures only the values directly under the key plus whether the key existed. Subkeys are
    /// not recorded.
    /// </summary>
    private static RegSnapshot Snapshot(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(name);
        return new RegSnapshot(name, key != null, key?.GetValueNames().Select(n => Value(key!, n)).ToList() ?? new());
    }
    /// <summary>
    /// The inverse of Value: text is parsed back by kind with the invariant culture. For example, a
    /// DWord stored as "-1" is written as the int -1.
    /// </summary>
    private static void SetValue(RegistryKey key, RegValue value)
    {
        var kind = (RegistryValueKind)value.Kind;
        object data = kind switch
        {
            RegistryValueKind.Binary => Convert.FromBase64String(value.Text!),
            RegistryValueKind.MultiString => value.Strings!,
            RegistryValueKind.DWord => int.Parse(value.Text!, CultureInfo.InvariantCulture),
            RegistryValueKind.QWord => long.Parse(value.Text!, CultureInfo.InvariantCulture),
            _ => value.Text ?? ""
        };
        key.SetValue(value.Name, data, kind);
    }
    /// <summary>
    /// Deletes the key with its whole subtree and recreates it only if it existed at snapshot time,
    /// holding just the recorded values.
    /// </summary>
    private static void Restore(RegSnapshot snapshot)
    {
        Registry.CurrentUser.DeleteSubKeyTree(snapshot.Key, false);
        if (!snapshot.Existed) return;
        using var key = Registry.CurrentUser.CreateSubKey(snapshot.Key)!;
        foreach (var value in snapshot.Values) SetValue(key, value);
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over transaction.json. A reader such as HasPending
    /// or Recover then finds either the previous journal or the complete new one.
    /// </summary>
    private void SaveJournal(string workspace, Journal journal)
    {
        var path = Path.Combine(workspace, "transaction.json");
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(journal, Product.Json));
        File.Move(temp, path, true);
    }

    private Journal NewJournal(string target)
    {
        RegValue? startup;
        // A null Startup means the Run value was absent, so Rollback deletes any value the
        // transaction created.
        using (var key = Registry.CurrentUser.OpenSubKey(Paths.StartupKey)) startup = key?.GetValueNames().Contains("Randmenue") == true ? Value(key, "Randmenue") : null;
        return new Journal { Target = target, Registry = [Snapshot(Paths.RegistryKey), Snapshot(Paths.LegacyKey)], Startup = startup };
    }
    /// <summary>
    /// Shortcut entries hold absolute paths and are accepted only if they are one of the known
    /// shortcut locations. File entries are resolved under the target with FileIn.
    /// </summary>
    private string ChangePath(string target, FileChange item)
    {
        if (!item.Shortcut) return FileIn(target, item.Name);
        if (!Paths.ShortcutPaths.Contains(item.Name, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Ungültiger Verknüpfungspfad.");
        return item.Name;
    }

    /// <summary>
    /// Moves source (or nothing, when source is null) into place and moves any existing file into
    /// backup. The change is appended to the journal and saved before any file moves. If the
    /// process dies mid-move, Rollback still knows about the entry.
    /// </summary>
    private void Replace(string workspace, Journal journal, string relative, string? source, bool shortcut = false)
    {
        var existed = File.Exists(shortcut ? relative : FileIn(journal.Target, relative));
        var item = new FileChange(relative, existed, shortcut);
        var destination = ChangePath(journal.Target, item);
        NoReparse(destination);
        // The backup name is the entry's index in journal.Files, taken before the Add. The third
        // change therefore uses backup\2, and Rollback rebuilds the same name from its loop index.
        var backup = Path.Combine(workspace, "backup", journal.Files.Count.ToString(CultureInfo.InvariantCulture));
        journal.Files.Add(item);
        SaveJournal(workspace, journal);
        if (existed) { Directory.CreateDirectory(Path.GetDirectoryName(backup)!); File.Move(destination, backup); }
        if (source != null) { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Move(source, destination); }
        mutations++;
        if (options.CrashAfter > 0 && mutations >= options.CrashAfter) Environment.Exit(86);
        if (options.FailAfter > 0 && mutations >= options.FailAfter) throw new IOException("Absichtlich ausgelöster Rollback-Test.");
    }

    /// <summary>
    /// Undoes the file changes newest first. A backup file is moved back over whatever is at the
    /// destination. Where no backup exists and the file is new, it is deleted. An entry that
    /// existed but has no backup was recorded before its move happened, so it is left alone.
    /// </summary>
    private void Rollback(string workspace, Journal journal)
    {
        if (journal.ProductId != Product.Id) throw new InvalidDataException("Fremde Installationssicherung.");
        for (int i = journal.Files.Count - 1; i >= 0; i--)
        {
            var item = journal.Files[i];
            var destination = ChangePath(journal.Target, item);
            var backup = Path.Combine(workspace, "backup", i.ToString(CultureInfo.InvariantCulture));
            NoReparse(destination);
            if (File.Exists(backup)) { if (File.Exists(destination)) File.Delete(destination); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Move(backup, destination); }
            else if (!item.Existed && File.Exists(destination)) File.Delete(destination);
        }
        foreach (var snapshot in journal.Registry)
        {
            // Only the two product keys are restored, so a journal naming any other key aborts the
            // rollback.
            if (snapshot.Key != Paths.RegistryKey && snapshot.Key != Paths.LegacyKey) throw new InvalidDataException("Fremder Registrierungspfad.");
            Restore(snapshot);
        }
        using var startup = Registry.CurrentUser.CreateSubKey(Paths.StartupKey)!;
        if (journal.Startup == null) startup.DeleteValue("Randmenue", false); else SetValue(startup, journal.Startup);
        // Shortcuts are excluded because their paths are absolute and lie outside the target.
        RemoveEmptyDirectories(journal.Target, journal.Files.Where(f => !f.Shortcut).Select(f => f.Name));
        Log("Die vorherige Installation wurde wiederhergestellt.");
    }

    /// <summary>
    /// Workspaces are siblings of the program folder. For a root of C:\Tools\Randmenue the prefix
    /// is ".Randmenue.randmenue-", followed by a GUID.
    /// </summary>
    private static string WorkspacePrefix(string root) => "." + Path.GetFileName(root) + ".randmenue-";
    /// <summary>
    /// Refuses to delete anything that is not a direct sibling of root with the workspace prefix.
    /// Every entry inside is checked for reparse points before the recursive delete.
    /// </summary>
    private static void DeleteWorkspace(string workspace, string root)
    {
        var parent = Path.GetDirectoryName(Normalize(root));
        if (!Same(Path.GetDirectoryName(Normalize(workspace))!, parent!) || !Path.GetFileName(workspace).StartsWith(WorkspacePrefix(root), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Ungültiges Arbeitsverzeichnis.");
        NoReparse(workspace);
        if (Directory.Exists(workspace))
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(workspace, "*", SearchOption.AllDirectories)) NoReparse(path);
            Directory.Delete(workspace, true);
        }
    }

    /// <summary>
    /// Every matching workspace is removed, after its journal is rolled back if it was incomplete.
    /// Journals for other targets or products are skipped, but parse errors here propagate and
    /// abort the install or uninstall. The -Recovery key is cleared afterwards.
    /// </summary>
    private void Recover(string root)
    {
        var parent = Path.GetDirectoryName(root)!;
        if (!Directory.Exists(parent)) return;
        foreach (var backup in Directory.EnumerateDirectories(parent, WorkspacePrefix(root) + "*"))
        {
            var marker = Path.Combine(backup, "transaction.json");
            if (!File.Exists(marker)) continue;
            NoReparse(marker);
            var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(marker), Product.Json)!;
            if (journal.ProductId != Product.Id || !Same(journal.Target, root)) continue;
            if (!journal.Completed) { Report(2, "Unterbrochene Installation wird zurückgesetzt …"); Rollback(backup, journal); }
            DeleteWorkspace(backup, root);
        }
        Registry.CurrentUser.DeleteSubKeyTree(Paths.RegistryKey + "-Recovery", false);
    }

    /// <summary>
    /// Collects every directory between root and each file, plus root itself, and deletes the empty
    /// ones longest path first so children go before parents. For "a/b/c.txt" the order is
    /// root\a\b, root\a, root.
    /// </summary>
    private static void RemoveEmptyDirectories(string root, IEnumerable<string> names)
    {
        var ancestors = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        foreach (var name in names)
        {
            var parent = Path.GetDirectoryName(FileIn(root, name));
            while (parent != null && !Same(parent, root) && parent.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            { ancestors.Add(parent); parent = Path.GetDirectoryName(parent); }
        }
        foreach (var path in ancestors.OrderByDescending(p => p.Length)) { NoReparse(path); if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path); }
    }

    /// <summary>
    /// Outside the sandbox, a running instance is signalled through its quit event. The method then
    /// waits up to 12 seconds for the instance's named mutex. An abandoned mutex counts as
    /// acquired. The returned mutex stays held until Unlock.
    /// </summary>
    private Mutex LockApplication()
    {
        if (!Paths.IsSandbox && EventWaitHandle.TryOpenExisting("Local\\Randmenue.Desktop.Quit", out var quit))
            using (quit) quit.Set();
        var name = Paths.IsSandbox ? "Local\\Randmenue.Setup.Sandbox.App" : "Local\\Randmenue.Desktop.Singleton";
        var mutex = new Mutex(false, name);
        bool acquired;
        try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(12)); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) { mutex.Dispose(); throw new IOException("Randmenü konnte nicht beendet werden. Bitte die Leiste schließen und erneut versuchen."); }
        return mutex;
    }
    private static void Unlock(Mutex mutex) { mutex.ReleaseMutex(); mutex.Dispose(); }

    /// <summary>
    /// The Run value counts as enabled when it contains this root's executable path anywhere in its
    /// text, quoted or not.
    /// </summary>
    internal bool StartupEnabled(string root)
    { using var key = Registry.CurrentUser.OpenSubKey(Paths.StartupKey); return key?.GetValue("Randmenue") is string value && value.Contains(Path.Combine(root, "Randmenue.exe"), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Disabling removes the Run value only when it points into this root, so an entry for another
    /// location survives.
    /// </summary>
    private void SetStartup(string root, bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Paths.StartupKey)!;
        if (enabled) key.SetValue("Randmenue", Quote(Path.Combine(root, "Randmenue.exe")));
        else if (StartupEnabled(root)) key.DeleteValue("Randmenue", false);
    }

    /// <summary>
    /// Creates a .lnk through the WScript.Shell COM object, with the working directory set to the
    /// target's folder and the first icon of the given file. Both COM objects are released even if
    /// Save throws.
    /// </summary>
    private static void Shortcut(string path, string target, string arguments, string icon)
    {
        dynamic? shell = null, link = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            link = shell!.CreateShortcut(path);
            link.TargetPath = target;
            link.Arguments = arguments;
            link.WorkingDirectory = Path.GetDirectoryName(target)!;
            link.IconLocation = icon + ",0";
            link.Save();
        }
        finally { if (link != null) Marshal.FinalReleaseComObject(link); if (shell != null) Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// A missing shortcut counts as ours, so it may be created. An existing one is ours only if its
    /// target lies directly in root. A shortcut with an empty target is treated as foreign and left
    /// untouched.
    /// </summary>
    private bool OwnShortcut(string path, string root)
    {
        if (!File.Exists(path)) return true;
        dynamic? shell = null, link = null;
        try { shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!); link = shell!.CreateShortcut(path); var target = (string)link.TargetPath; return !string.IsNullOrWhiteSpace(target) && Same(Path.GetDirectoryName(target)!, root); }
        finally { if (link != null) Marshal.FinalReleaseComObject(link); if (shell != null) Marshal.FinalReleaseComObject(shell); }
    }
    internal static string Quote(string value) => "\"" + value + "\"";

    /// <summary>
    /// Writes the uninstall entry that Detect reads back. Deleting the legacy key here folds an old
    /// installation into the new entry. Both keys were snapshotted by NewJournal, so Rollback can
    /// bring them back.
    /// </summary>
    private void Register(string root, InstallManifest manifest)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(Paths.RegistryKey)!)
        {
            key.SetValue("DisplayName", "Randmenü");
            key.SetValue("DisplayVersion", Product.Version);
            key.SetValue("Publisher", "Beispiel Software");
            key.SetValue("InstallLocation", root);
            key.SetValue("DisplayIcon", Path.Combine(root, "Randmenue.exe"));
            key.SetValue("UninstallString", Quote(Path.Combine(root, Product.SetupName)) + " --uninstall");
            key.SetValue("QuietUninstallString", Quote(Path.Combine(root, Product.SetupName)) + " --uninstall --silent");
            key.SetValue("ModifyPath", Quote(Path.Combine(root, Product.SetupName)) + " --repair");
            key.SetValue("NoModify", 0, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 0, RegistryValueKind.DWord);
            // The size is reported in KiB and clamped to int range. For example, 5,000,000 bytes
            // of files gives 4882.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, manifest.Files.Sum(f => f.Size) / 1024), RegistryValueKind.DWord);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("InstallerKind", "Randmenue.Native.1");
            Registry.CurrentUser.DeleteSubKeyTree(Paths.LegacyKey, false);
        }
    }

    /// <summary>
    /// The target and version are checked once before locking, so an invalid request fails fast.
    /// They are checked again after Recover, because a rollback can change what Detect returns. An
    /// unparsable installed version skips the downgrade check.
    /// </summary>
    internal void Install(string root, bool desktop, bool startup)
    {
        root = Normalize(root);
        var installed = Detect();
        ValidateTarget(root, installed);
        if (installed != null && Version.TryParse(installed.Version, out var existing) && existing > Version.Parse(Product.Version)) throw new IOException("Eine neuere Randmenü-Version ist bereits installiert. Ein Downgrade wird nicht durchgeführt.");
        using var setupLock = new Mutex(false, "Local\\Randmenue.Setup.Singleton");
        bool setupAcquired;
        // Zero timeout: a second setup fails immediately instead of waiting.
        try { setupAcquired = setupLock.WaitOne(0); }
        catch (AbandonedMutexException) { setupAcquired = true; }
        if (!setupAcquired) throw new IOException("Eine andere Randmenü-Installation ist bereits geöffnet.");
        // The GUID suffix keeps this run's workspace apart from leftovers that Recover handles.
        var workspace = Path.Combine(Path.GetDirectoryName(root)!, WorkspacePrefix(root) + Guid.NewGuid().ToString("N"));
        Mutex? app = null; Journal? journal = null; bool completed = false; bool rolledBack = false;
        try
        {
            app = LockApplication();
            Recover(root);
            installed = Detect();
            ValidateTarget(root, installed);
            if (installed != null && Version.TryParse(installed.Version, out existing) && existing > Version.Parse(Product.Version)) throw new IOException("Die wiederhergestellte Installation ist neuer als dieses Paket. Bitte einen aktuellen Installer verwenden.");
            Directory.CreateDirectory(workspace);
            var stage = Path.Combine(workspace, "stage"); Directory.CreateDirectory(stage);
            Report(8, "Programmdateien werden vorbereitet …");
            // Each zip entry path passes through FileIn, so entries cannot escape the stage
            // folder. Directory entries (ending in '/') are skipped because files create their own
            // folders.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Randmenue.Payload.zip") ?? throw new IOException("Das Installationspaket fehlt."))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                foreach (var entry in zip.Entries)
                    if (!entry.FullName.EndsWith('/'))
                    {
                        var destination = FileIn(stage, entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        using var input = entry.Open(); using var output = File.Create(destination); input.CopyTo(output);
                    }
            var expected = JsonSerializer.Deserialize<List<OwnedFile>>(File.ReadAllText(Path.Combine(stage, "payload-manifest.json")), Product.Json) ?? throw new InvalidDataException("Paketliste fehlt.");
            // Every listed file must exist in the stage and match its SHA-256. Files in the zip
            // but not in the list are staged and never installed.
            foreach (var file in expected) if (!File.Exists(FileIn(stage, file.Name)) || Hash(FileIn(stage, file.Name)) != file.Sha256) throw new InvalidDataException("Die Paketprüfung ist fehlgeschlagen: " + file.Name);
            // The checksum list itself is removed so it is not installed. The running setup
            // executable is then added, with its own hash, so the installed folder can repair and
            // uninstall itself.
            File.Delete(Path.Combine(stage, "payload-manifest.json"));
            var setupCopy = Path.Combine(stage, Product.SetupName); File.Copy(Environment.ProcessPath!, setupCopy);
            expected.Add(new OwnedFile(Product.SetupName, Hash(setupCopy), new FileInfo(setupCopy).Length));
            journal = NewJournal(root); SaveJournal(workspace, journal);
            // The -Recovery key lets Detect find this target even after the product keys are
            // restored or deleted.
            using (var recovery = Registry.CurrentUser.CreateSubKey(Paths.RegistryKey + "-Recovery")!) recovery.SetValue("Target", root);
            Report(35, installed == null ? "Randmenü wird installiert …" : "Randmenü wird sicher aktualisiert …");
            foreach (var file in expected) Replace(workspace, journal, file.Name, FileIn(stage, file.Name));
            // Files owned by the previous manifest but absent from the new package are moved into
            // the backup, which removes them from the folder.
            if (installed?.Manifest != null)
                foreach (var old in installed.Manifest.Files.Where(f => !expected.Any(n => n.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase))))
                    if (File.Exists(FileIn(root, old.Name))) Replace(workspace, journal, old.Name, null);
            if (installed?.Legacy == true)
            {
                if (File.Exists(FileIn(root, "ThirdParty/InnoSetup-LICENSE.txt"))) Replace(workspace, journal, "ThirdParty/InnoSetup-LICENSE.txt", null);
                using var legacy = Registry.CurrentUser.OpenSubKey(Paths.LegacyKey);
                var uninstaller = ((legacy?.GetValue("UninstallString") as string ?? "").Trim().Trim('"'));
                var directory = Path.GetDirectoryName(uninstaller);
                // Old uninstaller files are removed only when the legacy UninstallString points
                // into root with a name like unins000.exe. The matching .dat and .msg files go
                // with it.
                if (directory != null && Same(directory, root) && System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(uninstaller), "^unins\\d{3}\\.exe$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    foreach (var extension in new[] { ".exe", ".dat", ".msg" })
                    {
                        var old = Path.ChangeExtension(Path.GetFileName(uninstaller), extension);
                        if (File.Exists(FileIn(root, old))) Replace(workspace, journal, old, null);
                    }
            }
            Report(70, "Verknüpfungen und Windows-Einträge werden eingerichtet …");
            var next = new InstallManifest { Directory = root, Files = expected, Startup = startup };
            for (int i = 0; i < Paths.ShortcutPaths.Length; i++)
            {
                var path = Paths.ShortcutPaths[i];
                if (!OwnShortcut(path, root)) { Log("Fremde Verknüpfung bleibt erhalten: " + path); continue; }
                // Index 0 is the shortcut governed by the desktop option. When that option is off,
                // an owned existing one is removed. Index 2 points at the guide text, index 3 runs
                // setup with --uninstall, and the others start the program.
                if (i == 0 && !desktop) { if (File.Exists(path)) Replace(workspace, journal, path, null, true); continue; }
                var temp = Path.Combine(stage, "shortcut-" + i + ".lnk"); var target = i == 3 ? Path.Combine(root, Product.SetupName) : i == 2 ? Path.Combine(root, "Anleitung.txt") : Path.Combine(root, "Randmenue.exe");
                Shortcut(temp, target, i == 3 ? "--uninstall" : "", Path.Combine(root, "Randmenue.exe"));
                Replace(workspace, journal, path, temp, true); next.Shortcuts.Add(path);
            }
            SetStartup(root, startup);
            Register(root, next);
            var manifestFile = Path.Combine(stage, Product.ManifestName); File.WriteAllText(manifestFile, JsonSerializer.Serialize(next, Product.Json));
            // The manifest is replaced last among the files, after the registry entry, so it is
            // journaled like any other file and rolled back with them.
            Replace(workspace, journal, Product.ManifestName, manifestFile);
            // Once Completed is saved, a later crash leaves a journal that Recover only deletes
            // instead of rolling back.
            journal.Completed = true; SaveJournal(workspace, journal); completed = true;
            Report(100, "Randmenü " + Product.Version + " ist bereit.");
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
            // If Rollback itself throws, rolledBack stays false and the finally block keeps the
            // workspace and -Recovery key for the next run's Recover.
            if (journal != null && !completed) { Rollback(workspace, journal); rolledBack = true; }
            throw;
        }
        finally
        {
            if (app != null) Unlock(app);
            // Cleanup runs only when nothing was journaled, the work completed, or the rollback
            // succeeded. A failure to clean up is logged rather than thrown, so it cannot mask the
            // original outcome.
            if (journal == null || completed || rolledBack) try { if (Directory.Exists(workspace)) DeleteWorkspace(workspace, root); Registry.CurrentUser.DeleteSubKeyTree(Paths.RegistryKey + "-Recovery", false); } catch (Exception ex) { Log("Sicherung bleibt für die Wiederherstellung erhalten: " + ex.Message); }
            setupLock.ReleaseMutex();
        }
    }

    /// <summary>
    /// Only an installation of this installer (non-legacy) in exactly this folder is removed, and
    /// its manifest is required. Files are moved into the workspace backup rather than deleted, so
    /// they can be restored until Completed is saved.
    /// </summary>
    internal void Uninstall(string root, bool resetSettings)
    {
        root = Normalize(root);
        var installed = Detect();
        if (installed == null || installed.Legacy || !Same(installed.Directory, root)) throw new IOException("Keine passende Installation des eigenen Randmenü-Installers gefunden.");
        ValidateTarget(root, installed);
        using var setupLock = new Mutex(false, "Local\\Randmenue.Setup.Singleton");
        bool setupAcquired;
        try { setupAcquired = setupLock.WaitOne(0); } catch (AbandonedMutexException) { setupAcquired = true; }
        if (!setupAcquired) throw new IOException("Eine andere Randmenü-Installation ist bereits geöffnet.");
        Mutex? app = null; var workspace = Path.Combine(Path.GetDirectoryName(root)!, WorkspacePrefix(root) + Guid.NewGuid().ToString("N")); Journal? journal = null; bool completed = false; bool rolledBack = false;
        try
        {
            app = LockApplication();
            Recover(root);
            var old = ReadManifest(root)!;
            Directory.CreateDirectory(workspace);
            journal = NewJournal(root);
            SaveJournal(workspace, journal);
            using (var recovery = Registry.CurrentUser.CreateSubKey(Paths.RegistryKey + "-Recovery")!) recovery.SetValue("Target", root);
            Report(10, "Randmenü wird entfernt …");
            foreach (var file in old.Files)
            {
                var path = FileIn(root, file.Name);
                NoReparse(path);
                if (File.Exists(path)) Replace(workspace, journal, file.Name, null);
            }
            // Recorded shortcuts are removed only if they are known locations, exist, and still
            // point into root.
            foreach (var path in old.Shortcuts) if (Paths.ShortcutPaths.Contains(path, StringComparer.OrdinalIgnoreCase) && File.Exists(path) && OwnShortcut(path, root)) Replace(workspace, journal, path, null, true);
            SetStartup(root, false);
            Registry.CurrentUser.DeleteSubKeyTree(Paths.RegistryKey, false);
            Replace(workspace, journal, Product.ManifestName, null);
            // Completed is saved before the empty-directory and settings cleanup. A failure in
            // those later steps therefore does not roll back the removal, and the workspace is
            // still deleted in the finally block.
            journal.Completed = true; SaveJournal(workspace, journal); completed = true;
            RemoveEmptyDirectories(root, old.Files.Select(f => f.Name));
            if (Directory.Exists(Paths.Programs) && !Directory.EnumerateFileSystemEntries(Paths.Programs).Any()) Directory.Delete(Paths.Programs);
            // User settings in the profile folder are deleted only on request. The profile folder
            // itself and other user files stay.
            if (resetSettings) foreach (var name in new[] { "settings.json", "settings.json.bak", "settings.json.tmp", "error.log" })
                { var path = Path.Combine(Paths.Profile, name); NoReparse(path); if (File.Exists(path)) File.Delete(path); }
            Report(100, "Randmenü wurde entfernt. Deine Ordner und Dateien bleiben erhalten.");
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
            if (journal != null && !completed) { Rollback(workspace, journal); rolledBack = true; }
            throw;
        }
        finally
        {
            if (app != null) Unlock(app);
            if (journal == null || completed || rolledBack) try { if (Directory.Exists(workspace)) DeleteWorkspace(workspace, root); Registry.CurrentUser.DeleteSubKeyTree(Paths.RegistryKey + "-Recovery", false); } catch (Exception ex) { Log(ex.Message); }
            setupLock.ReleaseMutex();
        }
    }
}

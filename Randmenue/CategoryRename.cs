/*
 * Renames a bar's category folder on disk and rewrites the settings paths that point into it,
 * using a journal file so an interrupted rename can be finished later. Execute writes the rename
 * intent as JSON, moves the directory, patches the settings and persists them, then deletes the
 * journal. If any step fails, it reverses the move and restores the old settings values. Recover
 * runs when a journal is left over and decides whether to complete or drop the rename, based on
 * which of Source, Temporary and Destination exist. Both paths share Validate, Move and Patch.
 */
using System.IO;
using System.Text.Json;

namespace Randmenue;

internal static class CategoryRename
{
    /// <summary>
    /// Serialized as the journal; Temporary is a sibling folder used only when Source and
    /// Destination differ just in letter case.
    /// </summary>
    internal sealed record Intent(string Source, string Destination, string Temporary, string BarId, string SectionKey, string Title, string Icon);
    private static string Journal(SettingsStore store) => Path.Combine(store.Root, "pending-category-rename.json");
    private static string Canonical(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    /// <summary>
    /// Compares full paths case-insensitively with trailing separators trimmed, so "C:\A\" and
    /// "c:\a" count as the same.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase);
    private static void Validate(Intent intent)
    {
        // Journal contents come back from disk, so every path must be fully qualified before
        // anything is moved.
        if (string.IsNullOrWhiteSpace(intent.Source) || string.IsNullOrWhiteSpace(intent.Destination) || string.IsNullOrWhiteSpace(intent.Temporary) || string.IsNullOrWhiteSpace(intent.Title) || !Path.IsPathFullyQualified(intent.Source) || !Path.IsPathFullyQualified(intent.Destination) || !Path.IsPathFullyQualified(intent.Temporary)) throw new IOException("Ungültige Umbenennungssicherung.");
        var source = Canonical(intent.Source);
        var parent = Path.GetDirectoryName(source) ?? throw new IOException("Eine Laufwerkswurzel kann nicht als Kategorieordner umbenannt werden.");
        if (Same(source, Path.GetPathRoot(source) ?? "")) throw new IOException("Eine Laufwerkswurzel kann nicht umbenannt werden.");
        // Destination and Temporary must be siblings of Source, Temporary must carry the rename
        // prefix, and Destination's name must equal the validated title.
        if (!Same(parent, Path.GetDirectoryName(intent.Destination)) || !Same(parent, Path.GetDirectoryName(intent.Temporary)) || !Path.GetFileName(intent.Temporary).StartsWith(".randmenue-rename-", StringComparison.Ordinal) || Path.GetFileName(intent.Destination) != CategoryFolders.ValidateName(intent.Title)) throw new IOException("Ungültiger Zielpfad für die Kategorie.");
    }
    private static void Move(Intent intent, bool reverse = false)
    {
        var from = reverse ? intent.Destination : intent.Source; var to = reverse ? intent.Source : intent.Destination;
        // Paths that are spelled identically need no move.
        if (string.Equals(from, to, StringComparison.Ordinal)) return;
        if (!Same(from, to)) { Directory.Move(from, to); return; }
        // Paths that differ only in case, e.g. "Cat" to "cat", go through Temporary in two moves.
        Directory.Move(from, intent.Temporary);
        try { Directory.Move(intent.Temporary, to); }
        catch { Directory.Move(intent.Temporary, from); throw; }
    }
    private static Action Patch(Settings settings, Intent intent)
    {
        var source = Canonical(intent.Source); var destination = Canonical(intent.Destination); var restore = new List<Action>();
        string map(string path)
        {
            // With Source C:\Cat and Destination C:\Neu, "C:\Cat\" maps to "C:\Neu" and
            // "C:\Cat\Sub" to "C:\Neu\Sub". "C:\Category" stays unchanged because a separator must
            // follow.
            if (string.Equals(path.TrimEnd('\\', '/'), source, StringComparison.OrdinalIgnoreCase)) return destination;
            return path.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? destination + path[source.Length..] : path;
        }
        // Records the old value before assigning the new one, so the returned undo can put it
        // back.
        void set<T>(T old, T value, Action<T> setter) { restore.Add(() => setter(old)); setter(value); }
        void list(List<string> items, Func<string, string> m) { var old = items.ToArray(); restore.Add(() => { items.Clear(); items.AddRange(old); }); var converted = items.Select(m).ToArray(); items.Clear(); items.AddRange(converted); }
        // Order lists hold bare entry names, so only the list of Source's parent folder has the
        // old folder name swapped for the new one.
        Func<string, string> rewriteEntry(string folder) => Same(folder, Path.GetDirectoryName(source)!) ? name => string.Equals(name, Path.GetFileName(source), StringComparison.OrdinalIgnoreCase) ? Path.GetFileName(destination) : name : name => name;
        foreach (var bar in settings.Bars)
        {
            // RootItemOrder is rewritten using the bar's Folder before that Folder is itself
            // remapped.
            list(bar.RootItemOrder, rewriteEntry(bar.Folder)); set(bar.Folder, map(bar.Folder), value => bar.Folder = value);
            list(bar.SectionOrder, map); list(bar.HiddenEntries, map);
            if (bar.Id == intent.BarId && intent.SectionKey == BarSettings.PrimarySection) { set(bar.RootTitle, intent.Title, value => bar.RootTitle = value); set(bar.RootHeadingIcon, intent.Icon, value => bar.RootHeadingIcon = value); }
            foreach (var section in bar.Sections)
            {
                // Folders starting with "::" are not filesystem paths and are skipped.
                if (section.Folder.StartsWith("::", StringComparison.Ordinal)) continue;
                list(section.ItemOrder, rewriteEntry(section.Folder));
                // Target is decided before the folder is remapped. Matching Destination too lets a
                // rerun from Recover still find the section.
                var target = bar.Id == intent.BarId && intent.SectionKey != BarSettings.PrimarySection && (Same(section.Folder, source) || Same(section.Folder, destination));
                set(section.Folder, map(section.Folder), value => section.Folder = value);
                if (target) { set(section.Title, intent.Title, value => section.Title = value); set(section.HeadingIcon, intent.Icon, value => section.HeadingIcon = value); }
            }
        }
        // Undo runs in reverse order, so a value that was set twice ends at its first recorded
        // value.
        return () => { for (var i = restore.Count - 1; i >= 0; i--) restore[i](); };
    }
    internal static string Execute(Settings settings, SettingsStore store, BarSettings bar, string key, string title, string icon, Action<Settings>? persist = null)
    {
        title = CategoryFolders.ValidateName(title);
        // First throws if no section has this key.
        var source = Canonical(key == BarSettings.PrimarySection ? bar.Folder : bar.Sections.First(s => s.Folder == key).Folder);
        var parent = Path.GetDirectoryName(source) ?? throw new IOException("Eine Laufwerkswurzel kann nicht umbenannt werden.");
        var intent = new Intent(source, Path.Combine(parent, title), Path.Combine(parent, ".randmenue-rename-" + Guid.NewGuid().ToString("N")), bar.Id, key, title, icon);
        Validate(intent);
        if (!Directory.Exists(source)) throw new IOException("Der Kategorieordner ist nicht erreichbar.");
        // Linked folders (reparse points) are refused.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Verknüpfte Ordner bitte im Explorer umbenennen.");
        if (!Same(source, intent.Destination) && (Directory.Exists(intent.Destination) || File.Exists(intent.Destination))) throw new IOException("Am Ziel existiert bereits eine Datei oder ein Ordner mit diesem Namen.");
        // A leftover journal blocks new renames until Recover has handled it.
        if (File.Exists(Journal(store))) throw new IOException("Eine frühere Umbenennung muss beim Neustart zuerst wiederhergestellt werden.");
        Directory.CreateDirectory(store.Root);
        var temp = Journal(store) + ".tmp";
        // Flushed to disk before it is moved over the journal name, so the journal name holds only
        // a fully written file.
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(file, intent); file.Flush(true); }
        File.Move(temp, Journal(store), true);
        var moved = false; Action? undo = null;
        try
        {
            Move(intent);
            moved = true;
            undo = Patch(settings, intent);
            (persist ?? store.Save)(settings);
        }
        catch (Exception ex)
        {
            // Rolls back in this order: move the folder back, restore the settings, delete the
            // journal. If rollback fails, the journal stays for Recover.
            try { if (moved) Move(intent, true); undo?.Invoke(); File.Delete(Journal(store)); }
            catch (Exception rollback) { throw new IOException("Die Umbenennung konnte nicht abgeschlossen werden. Randmenü versucht beim Neustart die Wiederherstellung. " + rollback.Message, ex); }
            // The original exception is rethrown after a successful rollback.
            throw;
        }
        File.Delete(Journal(store));
        return intent.Destination;
    }
    internal static void Recover(Settings settings, SettingsStore store)
    {
        var path = Journal(store); if (!File.Exists(path)) return;
        var intent = JsonSerializer.Deserialize<Intent>(File.ReadAllText(path)) ?? throw new IOException("Ungültige Umbenennungssicherung.");
        Validate(intent);
        // Temporary exists only if a case-only rename stopped between its two moves, so the move
        // is completed forward.
        if (Directory.Exists(intent.Temporary))
        {
            if (Directory.Exists(intent.Source) || Directory.Exists(intent.Destination)) throw new IOException("Namenskonflikt bei der Wiederherstellung der Kategorie.");
            Directory.Move(intent.Temporary, intent.Destination);
        }
        else if (Same(intent.Source, intent.Destination) && Directory.Exists(intent.Source)) Move(intent);
        else if (Directory.Exists(intent.Source))
        {
            if (Directory.Exists(intent.Destination)) throw new IOException("Namenskonflikt bei der Wiederherstellung der Kategorie.");
            File.Delete(path);
            return;
        }
        // A missing Destination keeps the journal, so recovery is tried again later.
        if (!Directory.Exists(intent.Destination)) throw new IOException("Der umbenannte Kategorieordner ist nicht erreichbar. Die Wiederherstellung bleibt vorgemerkt.");
        // Patch is rerun because the earlier save may not have completed.
        Patch(settings, intent);
        store.Save(settings);
        File.Delete(path);
    }
}

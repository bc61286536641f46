using System.IO;
using System.Runtime.InteropServices;

namespace Randmenue;

/// <summary>
/// Pastes copied files into a folder through the Windows shell, which shows its own collision,
/// progress and error dialogs.
/// </summary>
internal static class FilePaste
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref FileOperation operation);

    /// <summary>Throws IOException when folder is one of the copied folders or lies inside one.</summary>
    internal static void Validate(IEnumerable<string> paths, string folder)
    {
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        foreach (var path in paths)
        {
            var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // A root such as "C:\" keeps its separator, so none is added to it.
            var parent = Path.EndsInDirectorySeparator(source) ? source : source + Path.DirectorySeparatorChar;
            if (target.Equals(source, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Ein Ordner kann nicht in sich selbst oder einen seiner Unterordner eingefügt werden.");
        }
    }

    /// <summary>
    /// Copies paths into folder on a separate STA thread, with the shell's dialogs owned by the
    /// owner window. A folder pasted into itself fails at once, before any thread starts.
    /// </summary>
    internal static Task CopyAsync(string[] paths, string folder, nint owner)
    {
        Validate(paths, folder);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                Copy(paths, folder, owner);
                done.SetResult();
            }
            catch (Exception error) { done.SetException(error); }
        })
        {
            // Not a background thread: a copy still running when the program quits is finished
            // rather than cut off.
            IsBackground = false,
            Name = "Randmenue paste"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static void Copy(string[] paths, string folder, nint owner)
    {
        var operation = new FileOperation
        {
            Window = owner,
            Function = 2, // FO_COPY
            // Both lists end with an empty entry; the marshaller adds the last terminator.
            From = string.Concat(paths.Select(path => Path.GetFullPath(path) + '\0')),
            To = Path.GetFullPath(folder) + '\0',
            // FOF_ALLOWUNDO only: the shell asks about collisions and shows progress and errors.
            Flags = 0x40
        };
        var result = SHFileOperation(ref operation);
        // 1223 (ERROR_CANCELLED) or the aborted flag: the user cancelled in a shell dialog.
        if (result != 0 && result != 1223 && operation.AnyOperationsAborted == 0)
            throw new IOException($"Windows konnte die Dateien nicht kopieren (Fehler 0x{result:X}).");
    }

    // SHFILEOPSTRUCTW in its 64-bit layout (32-bit Windows packs it to 1 byte); the program is
    // published for win-x64 only.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileOperation
    {
        public nint Window;
        public uint Function;
        public string From;
        public string To;
        public ushort Flags;
        public int AnyOperationsAborted;
        public nint NameMappings;
        public string? ProgressTitle;
    }
}

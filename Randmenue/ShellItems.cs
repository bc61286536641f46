using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Randmenue;

/// <summary>
/// Folder entries as Explorer shows them: their order, names, shortcut targets, icons, and
/// opening them through the shell.
/// </summary>
internal static class ShellItems
{
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string first, string second);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext, in Guid id, out IShellItemImageFactory factory);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHDefExtractIcon(string iconFile, int index, uint flags, out nint large, nint small, uint size);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint handle, int size, out BitmapHeader bitmap);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BitmapInfo info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    // Explorer sorts names "logically": "Eintrag 2" before "Eintrag 10".
    private static readonly IComparer<string> NameOrder = Comparer<string>.Create((a, b) => StrCmpLogicalW(a, b));
    // Failed lookups are kept as null too, so a missing icon is not extracted again on every
    // rebuild; F5 and folder changes clear the cache.
    private static readonly ConcurrentDictionary<(string Path, int Size), ImageSource?> icons = new();

    /// <summary>Visible entries of a folder, folders first, each group in Explorer's name order.</summary>
    internal static IReadOnlyList<string> Read(string folder) =>
        new DirectoryInfo(folder).GetFileSystemInfos()
            .Where(entry => (entry.Attributes & FileAttributes.Hidden) == 0)
            .OrderBy(entry => entry is FileInfo)
            .ThenBy(entry => entry.Name, NameOrder)
            .Select(entry => entry.FullName)
            .ToList();

    /// <summary>The file name without .lnk or .url; a root such as "C:\" has no name and shows itself.</summary>
    internal static string Label(string path)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        if (name.Length == 0) return path;
        return IsShortcut(name) ? Path.GetFileNameWithoutExtension(name) : name;
    }

    /// <summary>The folder an entry opens as a submenu: the folder itself or a shortcut's folder target.</summary>
    internal static string? MenuFolder(string path)
    {
        if (Directory.Exists(path)) return path;
        var target = ShortcutTarget(path);
        return target is not null && Directory.Exists(target) ? target : null;
    }

    /// <summary>The target path of a .lnk file, or null for other files and targets outside the file system.</summary>
    internal static string? ShortcutTarget(string path) => ShortcutValue(path, link => link.TargetPath);

    /// <summary>One property of a .lnk file, or null for other files and an empty value.</summary>
    private static string? ShortcutValue(string path, Func<dynamic, string> read)
    {
        if (!Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase)) return null;
        dynamic? shell = null, link = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            link = shell!.CreateShortcut(path);
            string value = read(link);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        // A damaged shortcut counts as a plain file, so it cannot break the band that lists it.
        // Through dynamic, a COM failure arrives as the exception mapped from its HRESULT.
        catch (Exception error) when (error is COMException or UnauthorizedAccessException or IOException or ArgumentException) { return null; }
        finally { if (link != null) Marshal.FinalReleaseComObject(link); if (shell != null) Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>
    /// Puts a shortcut to path into folder and returns its path. Existing shortcuts are copied
    /// unchanged; a taken name gets " (2)", " (3)" … so nothing is ever overwritten.
    /// </summary>
    internal static string AddShortcut(string folder, string path)
    {
        Directory.CreateDirectory(folder);
        var extension = Path.GetExtension(path);
        if (IsShortcut(path))
        {
            // A shortcut dropped on the folder that already holds it stays as it is.
            if (Same(Path.GetDirectoryName(Path.GetFullPath(path))!, folder)) return path;
            var copy = FreeName(folder, Path.GetFileNameWithoutExtension(path), extension);
            File.Copy(path, copy, overwrite: false);
            return copy;
        }
        // A root label such as "C:\" holds characters a file name cannot; they are left out.
        var link = FreeName(folder, string.Concat(Label(path).Split(Path.GetInvalidFileNameChars())), ".lnk");
        dynamic? shell = null, shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            shortcut = shell!.CreateShortcut(link);
            shortcut.TargetPath = path;
            // A program started through the shortcut runs in its own folder, as Explorer's
            // shortcuts do; a folder target needs no working directory.
            if (File.Exists(path)) shortcut.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(path))!;
            shortcut.Save();
        }
        finally { if (shortcut != null) Marshal.FinalReleaseComObject(shortcut); if (shell != null) Marshal.FinalReleaseComObject(shell); }
        return link;
    }

    /// <summary>Opens a file, folder or shortcut as a double-click in Explorer would.</summary>
    internal static void Open(string path) =>
        Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            // Programs opened directly start in their own folder, as they do from Explorer;
            // shortcuts keep the working directory they hold.
            WorkingDirectory = File.Exists(path) && !IsShortcut(path) ? Path.GetDirectoryName(Path.GetFullPath(path)) : null
        }, $"„{Label(path)}“ konnte nicht geöffnet werden.");

    internal static void OpenComputer() =>
        Start(new ProcessStartInfo("explorer.exe", "shell:MyComputerFolder") { UseShellExecute = true },
            "Der Arbeitsplatz konnte nicht geöffnet werden.");

    internal static void OpenNetwork() =>
        Start(new ProcessStartInfo("explorer.exe", "shell:NetworkPlacesFolder") { UseShellExecute = true },
            "Die Netzwerkübersicht konnte nicht geöffnet werden.");

    /// <summary>Opens a computer path such as \\NAS, which Explorer shows with its shares.</summary>
    internal static void OpenNetworkComputer(string path) =>
        Start(new ProcessStartInfo(path) { UseShellExecute = true },
            $"Der Netzwerkrechner {path} konnte nicht geöffnet werden.");

    /// <summary>The shell's icon at size × size pixels, frozen and cached, or null when there is none.</summary>
    internal static ImageSource? Icon(string path, int size) =>
        icons.GetOrAdd((path, size), key => Load(key.Path, key.Size));

    /// <summary>
    /// The same icon made on a separate STA thread, since the shell's icon objects expect one and
    /// large icons take a moment.
    /// </summary>
    internal static Task<ImageSource?> IconAsync(string path, int size)
    {
        if (icons.TryGetValue((path, size), out var cached)) return Task.FromResult(cached);
        var done = new TaskCompletionSource<ImageSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(Icon(path, size)); }
            catch (Exception error) { done.SetException(error); }
            // The bitmaps created a dispatcher (and its hidden window) for this thread; it ends
            // with the thread.
            finally { Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown(); }
        })
        {
            IsBackground = true,
            Name = "Randmenue icon"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    internal static void ClearIcons() => icons.Clear();

    private static ImageSource? Load(string path, int size)
    {
        try
        {
            // A shortcut shows the icon file its IconLocation ("file,index") names, as an internet
            // shortcut does; otherwise its target's own icon, so the shell adds no shortcut arrow.
            if (ShortcutValue(path, link => link.IconLocation) is { } location && location.LastIndexOf(',') is var split and > 0
                && int.TryParse(location[(split + 1)..], out var index)
                && FileIcon(Environment.ExpandEnvironmentVariables(location[..split]), index, size) is { } linkIcon)
                return linkIcon;
            var target = ShortcutTarget(path);
            if (target is not null && (File.Exists(target) || Directory.Exists(target))) path = target;
            if (Path.GetExtension(path).Equals(".url", StringComparison.OrdinalIgnoreCase)
                && UrlIcon(path, size) is { } urlIcon)
                return urlIcon;
            return ShellIcon(path, size);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or COMException)
        {
            return null;
        }
    }

    // Internet shortcuts of one handler (steam://, for example) share its icon in the shell; the
    // IconFile entry holds each shortcut's own. The file is only read, never written.
    private static BitmapSource? UrlIcon(string path, int size)
    {
        string? iconFile = null;
        int index = 0;
        bool section = false;
        // ReadAllLines recognises a UTF-16 or UTF-8 byte order mark and reads UTF-8 otherwise.
        foreach (var line in File.ReadAllLines(path))
        {
            var text = line.Trim();
            if (text.StartsWith('['))
            {
                section = text.Equals("[InternetShortcut]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            var split = text.IndexOf('=');
            if (!section || split < 0) continue;
            var key = text[..split].Trim();
            var value = text[(split + 1)..].Trim();
            if (key.Equals("IconFile", StringComparison.OrdinalIgnoreCase)) iconFile = Environment.ExpandEnvironmentVariables(value);
            else if (key.Equals("IconIndex", StringComparison.OrdinalIgnoreCase)) int.TryParse(value, out index);
        }
        // An IconFile given as a web address has no local file to read; the shell's icon is used.
        return FileIcon(iconFile, index, size);
    }

    private static BitmapSource? FileIcon(string? iconFile, int index, int size)
    {
        if (iconFile is null || !File.Exists(iconFile)) return null;
        // The low word asks for the large icon at exactly this size; no small icon is wanted.
        if (SHDefExtractIcon(iconFile, index, 0, out var icon, 0, (uint)size) != 0 || icon == 0) return null;
        try
        {
            return Exact(Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()), size);
        }
        finally { DestroyIcon(icon); }
    }

    private static BitmapSource? ShellIcon(string path, int size)
    {
        if (SHCreateItemFromParsingName(path, 0, typeof(IShellItemImageFactory).GUID, out var factory) != 0) return null;
        try
        {
            // Icon only: image files keep their type icon instead of a thumbnail.
            if (factory.GetImage(new ImageSize { Width = size, Height = size }, 0x4, out var bitmap) != 0 || bitmap == 0) return null;
            try { return Exact(FromBitmap(bitmap), size); }
            finally { DeleteObject(bitmap); }
        }
        finally { Marshal.FinalReleaseComObject(factory); }
    }

    // Imaging.CreateBitmapSourceFromHBitmap drops the alpha channel and gives icons a black
    // background, so the pixels are copied out directly. The shell draws the icon onto a
    // transparent bitmap, which leaves premultiplied colours.
    private static BitmapSource FromBitmap(nint bitmap)
    {
        GetObject(bitmap, Marshal.SizeOf<BitmapHeader>(), out var header);
        int width = header.Width, height = Math.Abs(header.Height);
        // A negative height asks for rows top to bottom, as WPF expects them.
        var info = new BitmapInfo { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
        var pixels = new byte[width * height * 4];
        var dc = CreateCompatibleDC(0);
        try { GetDIBits(dc, bitmap, 0, (uint)height, pixels, ref info, 0); }
        finally { DeleteDC(dc); }
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
    }

    // Callers size their images by this pixel size, so a bitmap of another size is redrawn to
    // exactly size × size.
    private static BitmapSource Exact(BitmapSource source, int size)
    {
        if (source.PixelWidth != size || source.PixelHeight != size)
        {
            var visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (var context = visual.RenderOpen()) context.DrawImage(source, new Rect(0, 0, size, size));
            var scaled = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            scaled.Render(visual);
            source = scaled;
        }
        // Frozen bitmaps can be handed from the icon thread to the UI thread.
        source.Freeze();
        return source;
    }

    private static void Start(ProcessStartInfo start, string message)
    {
        try { Process.Start(start)?.Dispose(); }
        // 1223: the user cancelled, for example at the administrator prompt.
        catch (Win32Exception error) when (error.NativeErrorCode == 1223) { }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            App.ShowError(message, error);
        }
    }

    private static bool IsShortcut(string path) =>
        Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(path).Equals(".url", StringComparison.OrdinalIgnoreCase);

    private static bool Same(string a, string b) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
        StringComparison.OrdinalIgnoreCase);

    private static string FreeName(string folder, string name, string extension)
    {
        var path = Path.Combine(folder, name + extension);
        for (var number = 2; File.Exists(path) || Directory.Exists(path); number++)
            path = Path.Combine(folder, $"{name} ({number}){extension}");
        return path;
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(ImageSize size, int flags, out nint bitmap);
    }

    private struct ImageSize
    {
        public int Width, Height;
    }

    private struct BitmapHeader
    {
        public int Type, Width, Height, WidthBytes;
        public ushort Planes, BitsPixel;
        public nint Bits;
    }

    // BITMAPINFOHEADER followed by room for three colour masks, which GetDIBits may write.
    private struct BitmapInfo
    {
        public int Size, Width, Height;
        public ushort Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ColorsUsed, ColorsImportant;
        public int Red, Green, Blue;
    }
}

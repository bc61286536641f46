using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace Randmenue;

/// <summary>Puts files and folders on the clipboard the way Explorer's "Kopieren" does.</summary>
internal static class FileCopy
{
    internal static DataObject CreateData(string path) => CreateData(new[] { path });

    /// <summary>
    /// The standard file-drop list, each path once in its first order, marked as a copy so that
    /// Explorer's "Einfügen" never moves the originals.
    /// </summary>
    internal static DataObject CreateData(IEnumerable<string> paths)
    {
        var list = new StringCollection();
        list.AddRange(paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        var data = new DataObject();
        data.SetFileDropList(list);
        // Preferred DropEffect 1 is DROPEFFECT_COPY.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
        return data;
    }

    internal static void ToClipboard(string path) => Clipboard.SetDataObject(CreateData(path), true);

    internal static void ToClipboard(IEnumerable<string> paths) => Clipboard.SetDataObject(CreateData(paths), true);

    internal static bool CanPaste()
    {
        try { return Clipboard.ContainsFileDropList(); }
        // Another program holding the clipboard open just means nothing can be pasted now.
        catch (ExternalException) { return false; }
    }

    internal static string[] ClipboardPaths() => Clipboard.GetFileDropList().Cast<string>().ToArray();
}

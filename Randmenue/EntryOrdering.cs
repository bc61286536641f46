/*
 * Sorts file paths by a saved list of file names, and works out the new name list after one entry
 * moves to an insertion slot. Both comparisons ignore case, and paths whose names are not saved
 * sort last in input order.
 */
using System.IO;
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;

namespace Randmenue;

/// <summary>Orders entries by a saved list of file names.</summary>
internal static class EntryOrdering
{
    public static List<string> Apply(IReadOnlyList<string> entries, IReadOnlyList<string> saved)
    {
        var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Empty names and repeated names are skipped, so each name keeps the rank of its first
        // occurrence.
        foreach (var name in saved) if (!string.IsNullOrEmpty(name) && !positions.ContainsKey(name)) positions.Add(name, positions.Count);
        // Only the file-name part of each path is looked up, so C:\x\a.txt matches a saved
        // "a.txt".
        return entries.OrderBy(path => positions.TryGetValue(System.IO.Path.GetFileName(path), out var index) ? index : int.MaxValue).ToList();
    }

    /// <summary>Returns the file-name order produced by moving one entry, or null when nothing moves.</summary>
    public static List<string>? Move(IReadOnlyList<string> entries, string path, int insertionSlot)
    {
        var names = entries.ToList();
        var from = names.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        if (from < 0) return null;
        // Slot semantics match the drive reordering: moving a in a, b, c to slot 3 gives 3 - 1 =
        // 2, so the order becomes b, c, a.
        var to = Math.Clamp(insertionSlot, 0, names.Count);
        if (to > from) to--;
        if (to == from) return null;
        names.RemoveAt(from);
        names.Insert(to, path);
        return names.Select(System.IO.Path.GetFileName).ToList()!;
    }
}

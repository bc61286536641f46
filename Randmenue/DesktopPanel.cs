/*
 * Lays out desktop-style entries on a grid of fixed tiles. Items whose file name has a stored
 * position go there, and the rest fill free tiles in order, either row by row or column by column.
 * MeasureOverride computes the rectangles into bounds, which ArrangeOverride, BoundsFor and the
 * drag methods then read, so measuring must run first. A drag copies the current rectangles plus
 * the shifted selection into the shared saved map and forces a new measure.
 */
using System;
using Size = System.Windows.Size;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using UIElement = System.Windows.UIElement;
using Panel = System.Windows.Controls.Panel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Randmenue;

internal sealed class DesktopPanel : Panel
{
    /// <summary>
    /// Shared with the caller and written by Move; its keys are bare file names.
    /// </summary>
    private readonly IDictionary<string, DesktopPosition> saved;
    private readonly bool vertical;
    private readonly Size tile;
    /// <summary>
    /// Layout result keyed by file name and rebuilt on each measure; it is case-insensitive, so
    /// names differing only in case share one slot.
    /// </summary>
    private readonly Dictionary<string, Rect> bounds = new(StringComparer.OrdinalIgnoreCase);
    internal DesktopPanel(IDictionary<string, DesktopPosition> saved, bool vertical, double width, double height) { this.saved = saved; this.vertical = vertical; tile = new Size(width, height); }

    private static string ItemName(UIElement child) => Path.GetFileName((string)((FrameworkElement)child).Tag);

    protected override Size MeasureOverride(Size available)
    {
        bounds.Clear();
        // Width is fixed to one tile while height is unbounded, so a long label can make an entry
        // taller than a tile (see EntrySize).
        foreach (UIElement child in InternalChildren) child.Measure(new Size(tile.Width, double.PositiveInfinity));
        var occupied = new List<Rect>();
        var cells = new HashSet<(int,int)>();
        foreach (UIElement child in InternalChildren)
            if (child is FrameworkElement item && item.Tag is string && saved.TryGetValue(ItemName(child), out DesktopPosition position))
            {
                var rect = new Rect(new Point(position.X, position.Y), EntrySize(child));
                bounds[ItemName(child)] = rect;
                occupied.Add(rect);
                // Saved items claim their cells first, so auto-placed items flow around them.
                cells.UnionWith(Cells(rect));
            }
        // Tiles per row when vertical, or per column otherwise, with at least one; e.g. an
        // available width of 450 with 100-wide tiles gives 4.
        int perRow = double.IsFinite(vertical ? available.Width : available.Height) ? Math.Max(1, (int)((vertical ? available.Width : available.Height) / (vertical ? tile.Width : tile.Height))) : 1;
        int index = 0;
        foreach (UIElement child in InternalChildren)
            if (child is FrameworkElement item && item.Tag is string && !bounds.ContainsKey(ItemName(child)))
                while (true)
                {
                    // Vertical fills across a row before moving down; otherwise it fills down a
                    // column before moving right.
                    int column = vertical ? index % perRow : index / perRow, row = vertical ? index / perRow : index % perRow;
                    var rect = new Rect(new Point(column * tile.Width, row * tile.Height), EntrySize(child));
                    // An entry below the first row that would stick out past the available height
                    // is moved on to the next slot.
                    if (!vertical && row > 0 && double.IsFinite(available.Height) && rect.Bottom > available.Height) { index++; continue; }
                    // Sharing any cell counts as a collision, and the next index is tried.
                    if (!Cells(rect).Any(cells.Contains)) { cells.UnionWith(Cells(rect)); bounds[ItemName(child)] = rect; occupied.Add(rect); index++; break; }
                    index++;
                }
        // An empty panel still asks for 32 units of height.
        return new Size(occupied.Count == 0 ? 0 : occupied.Max(r => r.Right), occupied.Count == 0 ? 32 : occupied.Max(r => r.Bottom));
    }
    private Size EntrySize(UIElement child) => new(tile.Width, Math.Max(tile.Height, child.DesiredSize.Height));
    private IEnumerable<(int X, int Y)> Cells(Rect rect)
    {
        // Yields the cells the rect touches, counting partial overlap: a 100×80 rect at (150,0) on
        // 100×80 tiles yields (1,0) and (2,0).
        for (int x = (int)(rect.Left/tile.Width); x < Math.Ceiling(rect.Right/tile.Width); x++)
        for (int y = (int)(rect.Top/tile.Height); y < Math.Ceiling(rect.Bottom/tile.Height); y++)
            yield return(x,y);
    }
    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (UIElement child in InternalChildren)
            child.Arrange(child is FrameworkElement item && item.Tag is string && bounds.TryGetValue(ItemName(child), out Rect r) ? r : new Rect(new Point(8,10), child.DesiredSize));
        return finalSize;
    }
    internal Rect? BoundsFor(string path) => bounds.TryGetValue(Path.GetFileName(path), out Rect rect) ? rect : null;
    internal Vector? MoveDelta(IReadOnlyList<string> paths, string dragged, Point topLeft, Size viewport)
    {
        if (BoundsFor(dragged) is not { } anchor) return null;
        Rect[] rects = paths.Select(BoundsFor).Where(r => r.HasValue).Select(r => r!.Value).ToArray();
        if (rects.Length == 0) return null;
        Rect union = rects.Aggregate(Rect.Empty, (a, b) => { a.Union(b); return a; });
        var delta = topLeft - anchor.Location;
        // Keeps the selection's union inside the viewport: with union left 50, right 250 and width
        // 400, x may range from -50 to 150. Math.Max stops the upper limit from falling below the
        // lower one when the selection is wider than the viewport.
        double x = Math.Clamp(delta.X, -union.Left, Math.Max(-union.Left, viewport.Width - union.Right)), y = Math.Clamp(delta.Y, -union.Top, Math.Max(-union.Top, viewport.Height - union.Bottom));
        return new Vector(x,y);
    }
    internal bool Move(IReadOnlyList<string> paths, string dragged, Point topLeft, Size viewport)
    {
        if (MoveDelta(paths, dragged, topLeft, viewport) is not Vector delta || Math.Abs(delta.X) < .01 && Math.Abs(delta.Y) < .01) return false;
        // Every current rectangle is saved first, so auto-placed items keep their places instead
        // of reflowing around the moved ones.
        foreach (var (key,value) in bounds) saved[key] = new DesktopPosition(value.X, value.Y);
        foreach (string path in paths) if (bounds.TryGetValue(Path.GetFileName(path), out Rect r)) saved[Path.GetFileName(path)] = new DesktopPosition(r.X + delta.X, r.Y + delta.Y);
        // Re-measuring turns the new saved positions into bounds.
        InvalidateMeasure();
        return true;
    }

    /// <summary>
    /// Keeps entries whose key is a nonblank bare file name with finite coordinates. Keys differing
    /// in case are merged, with the last one winning, and coordinates are clamped to 0..32768; null
    /// gives an empty map.
    /// </summary>
    internal static Dictionary<string, DesktopPosition> Normalize(Dictionary<string, DesktopPosition>? positions) =>
        (positions ?? []).Where(p => !string.IsNullOrWhiteSpace(p.Key) && Path.GetFileName(p.Key) == p.Key && double.IsFinite(p.Value.X) && double.IsFinite(p.Value.Y)).GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => new DesktopPosition(Math.Clamp(g.Last().Value.X, 0, 32768), Math.Clamp(g.Last().Value.Y, 0, 32768)), StringComparer.OrdinalIgnoreCase);
}

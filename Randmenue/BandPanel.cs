using System.Windows;
using System.Windows.Controls;

namespace Randmenue;

/// <summary>
/// Stacks a bar's folder bands along the bar. Each band asks for its heading plus its preferred
/// content. When the bar is too short for all of them, every band keeps its heading and the rest
/// is shared in proportion to the preferred content. In a full bar, dragging a band's grip trades
/// length with the band that follows it, so the other bands keep their size.
/// </summary>
sealed class BandPanel : Panel
{
    Orientation orientation = Orientation.Vertical;
    // The lengths given out by the last measure, kept for arranging and for the resize.
    readonly Dictionary<FolderBand, double> lengths = [];
    double measuredLength = double.PositiveInfinity;
    FolderBand? resizing;
    (FolderBand Band, (double Extent, double Expanded, bool AutoFit) Size)[] captured = [];

    /// <summary>Vertical in a bar at the left or right edge, horizontal at the top or bottom.</summary>
    internal Orientation Orientation
    {
        get => orientation;
        set { orientation = value; InvalidateMeasure(); }
    }

    bool Vertical => orientation == Orientation.Vertical;

    FolderBand[] Bands() => InternalChildren.OfType<FolderBand>().ToArray();

    // A band's length along the bar: its heading and frame (MinimumLength) plus its content.
    static double Request(FolderBand band) => band.MinimumLength + band.PreferredContentLength;

    protected override Size MeasureOverride(Size availableSize)
    {
        double along = Vertical ? availableSize.Height : availableSize.Width;
        double cross = Vertical ? availableSize.Width : availableSize.Height;
        measuredLength = along;
        var bands = Bands();
        // An auto-fit band measures its content across the bar, so it learns the cross size
        // before it is asked for its length.
        foreach (var band in bands) band.SetAvailableLength(lengths.TryGetValue(band, out var last) ? last : null, cross);
        var minimum = bands.Select(band => band.MinimumLength).ToArray();
        var preferred = bands.Select(band => band.PreferredContentLength).ToArray();
        bool fit = !double.IsFinite(along) || minimum.Sum() + preferred.Sum() <= along;
        // When not all fit, the length beyond the headings is shared in proportion to the
        // preferred content. For example, along 600 with minimums 42 + 42 and preferred 400 + 200
        // gives 42 + 344 and 42 + 172.
        double rest = double.IsFinite(along) ? Math.Max(0, along - minimum.Sum()) : 0, totalPreferred = preferred.Sum();
        lengths.Clear();
        double total = 0, thickness = 0;
        for (int i = 0; i < bands.Length; i++)
        {
            double length = minimum[i] + (fit ? preferred[i] : totalPreferred > 0 ? rest * preferred[i] / totalPreferred : 0);
            lengths[bands[i]] = length;
            bands[i].SetAvailableLength(length, cross);
            bands[i].Measure(Vertical ? new Size(cross, length) : new Size(length, cross));
            total += length;
            thickness = Math.Max(thickness, Vertical ? bands[i].DesiredSize.Width : bands[i].DesiredSize.Height);
        }
        // Bands that can't shrink below their headings run past the end, and the bar clips them.
        total = Math.Min(total, along);
        return Vertical ? new Size(thickness, total) : new Size(total, thickness);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double offset = 0;
        foreach (var band in Bands())
        {
            double length = lengths.GetValueOrDefault(band);
            band.Arrange(Vertical ? new Rect(0, offset, finalSize.Width, length) : new Rect(offset, 0, length, finalSize.Height));
            offset += length;
        }
        return finalSize;
    }

    /// <summary>
    /// Takes a grip drag over when the bar is full and another band follows this one. Every open
    /// band's extent becomes the length it shows now, so the saved sizes give the same layout.
    /// </summary>
    internal bool BeginResize(FolderBand band)
    {
        var bands = Bands();
        int index = Array.IndexOf(bands, band);
        // "Full" allows half a pixel, because a bar that was filled by an earlier divider drag
        // sums to its length only up to rounding. With room left, the band grows on its own.
        if (index < 0 || index + 1 >= bands.Length || !double.IsFinite(measuredLength)
            || bands.Sum(Request) < measuredLength - .5) return false;
        captured = bands.Select(b => (b, b.CaptureSize())).ToArray();
        resizing = band;
        // A band's request must equal the length it got. Auto-fit goes off, so a vertical band
        // asks for MinimumLength + extent: its extent is length - MinimumLength, the viewport
        // height it shows (VisibleExtent). A horizontal band asks for max(189, extent): its extent
        // is the length itself, chrome width (VisibleExtent) + 6 grip + 3 margin. The lengths
        // then sum to the bar, and the next measure hands out the same ones. Closed bands stay
        // closed: they show their heading, which is their request already.
        foreach (var b in bands)
            if (b.Extent > 0 && lengths.TryGetValue(b, out var length))
                b.SetResizeExtent(Vertical ? length - b.MinimumLength : length);
        return true;
    }

    /// <summary>
    /// Moves the dragged distance from the following band to this one, stopping where either
    /// would go below its MinimumLength. Returns whether the panel took the resize.
    /// </summary>
    internal bool ResizeBy(FolderBand band, double delta)
    {
        if (band != resizing) return false;
        var bands = Bands();
        int index = Array.IndexOf(bands, band);
        if (index < 0 || index + 1 >= bands.Length) return false;
        var next = bands[index + 1];
        // With auto-fit off, Request is the length each band shows. Their sum stays the same, so
        // the bar stays exactly full and the other bands keep their lengths.
        double length = Request(band), nextLength = Request(next);
        delta = Math.Clamp(delta, band.MinimumLength - length, nextLength - next.MinimumLength);
        if (delta == 0) return true;
        SetLength(band, length + delta);
        SetLength(next, nextLength - delta);
        return true;
    }

    // The inverse of Request with auto-fit off (see BeginResize). A vertical band at its minimum
    // gets extent 0 and closes.
    void SetLength(FolderBand band, double length) => band.SetResizeExtent(Vertical ? length - band.MinimumLength : length);

    /// <summary>Ends a resize the panel took over; a canceled one puts every band's size back.</summary>
    internal void EndResize(FolderBand band, bool canceled)
    {
        if (band != resizing) return;
        if (canceled)
            foreach (var (b, size) in captured) b.RestoreSize(size);
        resizing = null;
        captured = [];
        // RestoreSize invalidates only the band, and its desired size may not change, so the
        // lengths are handed out again here.
        InvalidateMeasure();
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Randmenue;

/// <summary>
/// Border that wears a graphic skin: a FrameSize-wide band of the skin's artwork just inside its
/// border and, with Decorate, the artwork laid faintly over its background. For classic it is a
/// plain Border.
/// </summary>
sealed class SkinFrame : Border
{
    public static readonly DependencyProperty SkinIdProperty = DependencyProperty.Register(nameof(SkinId), typeof(string),
        typeof(SkinFrame), new FrameworkPropertyMetadata("classic", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty DecorateProperty = DependencyProperty.Register(nameof(Decorate), typeof(bool),
        typeof(SkinFrame), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FrameSizeProperty = DependencyProperty.Register(nameof(FrameSize), typeof(double),
        typeof(SkinFrame), new FrameworkPropertyMetadata(5d, FrameworkPropertyMetadataOptions.AffectsRender));

    public string SkinId { get => (string)GetValue(SkinIdProperty); set => SetValue(SkinIdProperty, value); }
    public bool Decorate { get => (bool)GetValue(DecorateProperty); set => SetValue(DecorateProperty, value); }
    /// <summary>Width of the artwork band in pixels.</summary>
    public double FrameSize { get => (double)GetValue(FrameSizeProperty); set => SetValue(FrameSizeProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (SkinCatalog.Image(SkinId) is not { } art) return;
        var edge = BorderThickness;
        var inner = new Rect(edge.Left, edge.Top,
            Math.Max(0, RenderSize.Width - edge.Left - edge.Right), Math.Max(0, RenderSize.Height - edge.Top - edge.Bottom));
        if (inner.Width <= 0 || inner.Height <= 0) return;
        // One brush spans the inner area, so the band shows the artwork's edges and the faint
        // layer its middle, whatever the frame's proportions.
        var brush = new ImageBrush(art) { Stretch = Stretch.UniformToFill, ViewportUnits = BrushMappingMode.Absolute, Viewport = inner };
        brush.Freeze();
        var radius = Math.Max(0, CornerRadius.TopLeft - edge.Left);
        if (Decorate)
        {
            dc.PushOpacity(0.12);
            dc.DrawRoundedRectangle(brush, null, inner, radius, radius);
            dc.Pop();
        }
        // The band is at most half the smaller side, so that the hole never turns inside out.
        var size = Math.Min(FrameSize, Math.Min(inner.Width, inner.Height) / 2);
        if (size <= 0) return;
        var hole = inner;
        hole.Inflate(-size, -size);
        var holeRadius = Math.Max(0, radius - size);
        var band = new GeometryGroup { FillRule = FillRule.EvenOdd };
        band.Children.Add(new RectangleGeometry(inner, radius, radius));
        band.Children.Add(new RectangleGeometry(hole, holeRadius, holeRadius));
        band.Freeze();
        dc.DrawGeometry(brush, null, band);
    }
}

using System.Windows;
using System.Windows.Controls;

namespace Randmenue;

/// <summary>
/// Hosts a band's entries at their full length along the band's flow. Entries that don't fit run
/// past the viewport, which clips them, and FolderBand lists them as overflow. Nothing scrolls.
/// </summary>
sealed class OverflowPresenter : Decorator
{
    /// <summary>True in a vertical bar, where the band's entries flow downwards.</summary>
    internal bool Vertical { get; init; }

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null) return new Size();
        // The length along the flow is unbounded, so the entries wrap only across the band and
        // report the length they would need in full.
        Child.Measure(Vertical ? new Size(constraint.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, constraint.Height));
        // Asking for no more than the given space keeps the band from growing with its content.
        // An unbounded constraint leaves the child's own size.
        return new Size(Math.Min(Child.DesiredSize.Width, constraint.Width), Math.Min(Child.DesiredSize.Height, constraint.Height));
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // The child keeps its own full length along the flow, even where that runs past the
        // viewport, so it also shrinks with its content.
        Child?.Arrange(new Rect(0, 0,
            Vertical ? arrangeSize.Width : Child.DesiredSize.Width,
            Vertical ? Child.DesiredSize.Height : arrangeSize.Height));
        return arrangeSize;
    }
}

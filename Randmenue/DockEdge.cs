/*
 * Declares two plain enums with no explicit values, so each counts up from zero.
 */
namespace Randmenue;

public enum DockEdge
{
    Left,
    Top,
    Right,
    Bottom,
}

public enum EntryDisplay
{
    Default,
    IconsOnly,
    SmallIconsWithText,
    IconsWithTextBelow,
    Desktop,
}

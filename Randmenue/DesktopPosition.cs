/*
 * Immutable X and Y pair of doubles for a desktop location.
 */
namespace Randmenue;

public readonly record struct DesktopPosition(double X, double Y);

namespace Randmenue;

/// <summary>
/// One reading of the pointer for the auto-hide timer: the cursor in screen pixels, whether the
/// left button is down, and whether a screenshot tool is in the foreground. BarWindow reads it
/// through an injectable function, so tests can feed a pointer that never touches the bar.
/// </summary>
sealed record AutoHideInput(Native.Point Cursor, bool MouseDown, bool ScreenshotToolActive);

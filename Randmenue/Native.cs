/*
 * Declares the Win32, shell and DWM functions that the app calls directly, plus small helpers and
 * the structs they exchange. The structs use default sequential layout, so their field order is
 * the memory layout the native functions read and write.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Randmenue;

static class Native
{
    /// <summary>
    /// AppBar treats a nonzero result of its registration call as success.
    /// </summary>
    [DllImport("shell32.dll")] public static extern nuint SHAppBarMessage(uint message, ref AppBarData data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint action, uint param, out Rect rect, uint flags);
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// Sets two DWM attributes through the window's native handle, so it must run after that handle
    /// exists. The return codes are ignored.
    /// </summary>
    public static void DarkCaption(Window window)
    {
        var dark = 1;
        var rounded = 2;
        var handle = new WindowInteropHelper(window).Handle;
        DwmSetWindowAttribute(handle, 20, ref dark, 4);
        DwmSetWindowAttribute(handle, 33, ref rounded, 4);
    }
    /// <summary>
    /// Converts a Forms screen rectangle into edge form. Work selects the working area, which
    /// leaves out space already reserved by taskbars and appbars.
    /// </summary>
    public static Rect FromScreen(System.Windows.Forms.Screen screen, bool work = false)
    {
        var area = work ? screen.WorkingArea : screen.Bounds;
        return new Rect { Left = area.Left, Top = area.Top, Right = area.Right, Bottom = area.Bottom };
    }
    /// <summary>
    /// Width and height are derived from the edges. The window is never activated, and it is shown
    /// only when show is true.
    /// </summary>
    public static void Position(nint handle, Rect bounds, bool topmost = true, bool show = true) =>
        SetWindowPos(handle, topmost ? -1 : -2, bounds.Left, bounds.Top, bounds.Width, bounds.Height, (uint)(0x0010 | (show ? 0x0040 : 0)));

    /// <summary>
    /// Edge-based rectangle, with Right and Bottom exclusive; for example, Left 100 and Right 140
    /// give a Width of 40.
    /// </summary>
    public struct Rect
    {
        public int Left, Top, Right, Bottom;
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    /// <summary>
    /// Size must hold the marshalled size of this struct, as AppBar.Data sets it. Callback is the
    /// message id that the shell sends notifications with.
    /// </summary>
    public struct AppBarData
    {
        public int Size;
        public nint Hwnd;
        public uint Callback;
        public uint Edge;
        public Rect Bounds;
        public nint Param;
    }
    public struct Point { public int X, Y; }
}

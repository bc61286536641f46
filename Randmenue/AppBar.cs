/*
 * Docks a WPF window to one edge of a monitor as a shell application bar, and reserves that space
 * with the shell unless auto-hide is set. The constructor hooks the window's message loop and
 * calls Configure. Configure drops any old registration, registers again when allowed, then calls
 * Reposition. Reposition works out a DPI-scaled strip on the chosen edge, reserves it while
 * registered, and moves the window only when its rectangle or visibility is wrong. Hook turns
 * shell and window messages into Configure or Reposition calls queued on the window's dispatcher,
 * and Dispose unhooks and unregisters.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using HwndSource = System.Windows.Interop.HwndSource;
using HwndSourceHook = System.Windows.Interop.HwndSourceHook;
using WindowInteropHelper = System.Windows.Interop.WindowInteropHelper;

namespace Randmenue;

sealed class AppBar : IDisposable
{
    static bool SameBounds(Native.Rect a, Native.Rect b) => a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
    readonly System.Windows.Window window;
    /// <summary>
    /// Private message id that Data hands to the shell; Hook compares incoming messages against it
    /// to recognise shell notifications.
    /// </summary>
    readonly uint callback = Native.RegisterWindowMessage("Randmenue.AppBar.Position");
    /// <summary>
    /// When a message with this id arrives, Hook treats the old registration as gone and
    /// reconfigures from scratch.
    /// </summary>
    readonly uint taskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");
    readonly HwndSource source;
    bool registered;
    /// <summary>
    /// Reentrancy guard, set while Reposition runs, so window and shell messages that it triggers
    /// cannot start a nested pass.
    /// </summary>
    bool positioning;
    bool disposed;
    bool positionQueued;
    /// <summary>
    /// Last rectangle reserved with the shell. Configure clears it, so that a fresh registration
    /// always reserves again.
    /// </summary>
    Native.Rect? reservedBounds;
    /// <summary>
    /// Counts real window moves made by Reposition, not calls to it.
    /// </summary>
    internal int PositionChanges { get; private set; }
    public nint Handle { get; }
    public BarSettings Settings { get; }
    /// <summary>
    /// Falls back to the primary screen when no monitor matches the configured device name, for
    /// example after that monitor is unplugged.
    /// </summary>
    public Screen Screen => Screen.AllScreens.FirstOrDefault(s => s.DeviceName == Settings.Monitor) ?? Screen.PrimaryScreen!;
    public bool Collapsed { get; private set; }
    internal event Action? DevicesChanged;

    public AppBar(System.Windows.Window window, BarSettings settings)
    {
        this.window = window;
        Settings = settings;
        // The window must already have a native handle here, otherwise Handle is zero and there is
        // nothing to hook.
        Handle = new WindowInteropHelper(window).Handle;
        source = HwndSource.FromHwnd(Handle);
        source.AddHook(Hook);
        Configure();
    }

    /// <summary>
    /// Builds a fresh block for each shell message, so Bounds set for one call never carries into
    /// another.
    /// </summary>
    Native.AppBarData Data() => new()
    {
        Size = Marshal.SizeOf<Native.AppBarData>(),
        Hwnd = Handle,
        Callback = callback,
        Edge = (uint)Settings.Edge
    };

    /// <summary>
    /// Order matters here: Reposition reserves space only while registered, so registration has to
    /// happen before it runs. Auto-hidden bars are never registered.
    /// </summary>
    public void Configure()
    {
        reservedBounds = null;
        if (registered)
        {
            var data = Data();
            Native.SHAppBarMessage(0x1, ref data);
            registered = false;
        }
        Collapsed = false;
        if (!Settings.AutoHide)
        {
            var data = Data();
            registered = Native.SHAppBarMessage(0x0, ref data) != 0;
        }
        Reposition();
    }

    public void SetCollapsed(bool value)
    {
        if (Collapsed == value) return;
        if (value) Native.ShowWindow(Handle, 0);
        Collapsed = value;
        Reposition();
    }

    public void Reposition()
    {
        if (positioning || disposed) return;
        positioning = true;
        try
        {
            var data = Data();
            // Auto-hide bars start from the working area and sit beside existing bars. Other bars
            // start from the full monitor bounds and let the shell adjust them.
            data.Bounds = Native.FromScreen(Screen, Settings.AutoHide);
            // DPI is clamped to at least 96, so the scale is never below 1. For example, 144 DPI
            // gives 1.5, and a Height of 40 becomes 60 pixels.
            var scale = Math.Max(96, Native.GetDpiForWindow(Handle)) / 96.0;
            var vertical = Settings.Edge is DockEdge.Left or DockEdge.Right;
            // A collapsed bar keeps a 4-pixel strip on its edge.
            var size = Collapsed ? 4 : (int)Math.Round((vertical ? Settings.Width : Settings.Height) * scale);
            // The shell adjusts the whole proposed rectangle first. The thickness is then measured
            // from the adjusted edge.
            if (registered) Native.SHAppBarMessage(0x2, ref data);
            switch (Settings.Edge)
            {
                case DockEdge.Left: data.Bounds.Right = data.Bounds.Left + size; break;
                case DockEdge.Right: data.Bounds.Left = data.Bounds.Right - size; break;
                case DockEdge.Top: data.Bounds.Bottom = data.Bounds.Top + size; break;
                case DockEdge.Bottom: data.Bounds.Top = data.Bounds.Bottom - size; break;
            }
            if (registered)
            {
                // Re-reserving only on change keeps repeated repositions from sending the shell an
                // identical reservation.
                if (!reservedBounds.HasValue || !SameBounds(reservedBounds.Value, data.Bounds))
                {
                    Native.SHAppBarMessage(0x3, ref data);
                    reservedBounds = data.Bounds;
                }
            }
            Native.GetWindowRect(Handle, out var current);
            // Moves when the rectangle differs or the visibility is wrong, meaning a collapsed bar
            // that is visible or an expanded bar that is hidden.
            if (!SameBounds(current, data.Bounds) || Native.IsWindowVisible(Handle) == Collapsed)
            {
                // A collapsed bar is placed without being shown and is then hidden explicitly.
                Native.Position(Handle, data.Bounds, true, !Collapsed);
                PositionChanges++;
                if (Collapsed) Native.ShowWindow(Handle, 0);
            }
        }
        finally { positioning = false; }
    }

    /// <summary>
    /// Never marks a message as handled. It defers the real work to the dispatcher, so nothing is
    /// repositioned inside the message callback itself.
    /// </summary>
    IntPtr Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == 0x0219 && wParam.ToInt64() is 7 or 0x8000 or 0x8004)
            window.Dispatcher.BeginInvoke(new Action(() => { if (!disposed) DevicesChanged?.Invoke(); }));
        if (msg == callback)
        {
            if (wParam.ToInt32() == 1 && !positioning && !positionQueued)
            {
                // Drop a burst of notifications instead of letting each one
                // reserve and reposition the bar.
                positionQueued = true;
                window.Dispatcher.BeginInvoke(new Action(() => { positionQueued = false; Reposition(); }));
            }
            // Restacks the bar between topmost and non-topmost without moving, sizing or
            // activating it; an lParam of zero selects topmost.
            if (wParam.ToInt32() == 2) Native.SetWindowPos(Handle, lParam == 0 ? -1 : -2, 0, 0, 0, 0, 0x0013);
        }
        if (msg == taskbarCreated)
        {
            // The old registration no longer exists, so Configure must not try to remove it first.
            registered = false;
            window.Dispatcher.BeginInvoke(new Action(Configure));
        }
        if (msg is 0x007e or 0x02e0) window.Dispatcher.BeginInvoke(new Action(Reposition));
        // Forwarded only while registered, because an unregistered bar has no shell state to
        // update.
        if (registered && msg is 0x0006 or 0x0047)
        {
            var data = Data();
            Native.SHAppBarMessage((uint)(msg == 6 ? 6 : 9), ref data);
        }
        return 0;
    }

    /// <summary>
    /// Marks disposed first, so queued Reposition and device callbacks do nothing afterwards. It
    /// then releases the reserved space.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        source.RemoveHook(Hook);
        if (registered)
        {
            var data = Data();
            Native.SHAppBarMessage(0x1, ref data);
            registered = false;
        }
    }
}

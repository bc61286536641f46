/*
 * Watches global mouse input and Win32 accessibility events to tell the caller, on its dispatcher,
 * when a drag that starts in Explorer or on the desktop begins and when it ends. A low-level mouse
 * hook records each left-button press; once the button is held and the cursor has moved far
 * enough, a background STA thread asks UI Automation and the Shell whether the pressed item is the
 * single selected folder. The result is acted on only if the same press is still in progress.
 * Separate win event hooks call end when a window move or drag ends, and call start for drag
 * starts that Explorer reports. Dispose removes all three hooks.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Randmenue;

// Tracks each left-button press and the Explorer window that owns the click.
// A press that does not move off the item cannot be a drag, so ordinary
// clicks and double-clicks never start this probe.
internal sealed class FolderDragMonitor : IDisposable
{
    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc callback, uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint SetWindowsHookEx(int hook, MouseProc callback, nint module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(Native.Point point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder value, int capacity);

    /// <summary>
    /// The delegates are held in fields so the unmanaged hooks keep pointing at live objects; a
    /// delegate passed inline could be collected while Windows still calls it.
    /// </summary>
    private readonly WinEventProc callback;
    private readonly MouseProc mouseCallback;
    private readonly nint mouseHook;
    /// <summary>
    /// Press state written by OnMouse. downWindow is the top-level window under the press, and
    /// mouseDown is true only while a press that began over an Explorer folder or desktop window is
    /// held.
    /// </summary>
    private Native.Point downPoint;
    private nint downWindow;
    private bool mouseDown;
    /// <summary>
    /// Set when a probe thread starts, so a single press never launches more than one probe.
    /// </summary>
    private bool probing;
    private bool movingWindow;
    private bool disposed;
    /// <summary>
    /// Bumped on every press and release, so a probe can tell whether the press it began with is
    /// still the current one.
    /// </summary>
    private int dragSequence;
    private readonly nint systemHook;
    private readonly nint objectHook;
    private readonly System.Windows.Threading.Dispatcher dispatcher;
    private readonly Action start, end;
    private readonly Action<string>? diagnostics;

    // System and object events bound window moves and drag-and-drop.
    public FolderDragMonitor(
        System.Windows.Threading.Dispatcher dispatcher,
        Action start,
        Action end,
        Action<string>? diagnostics = null)
    {
        this.dispatcher = dispatcher;
        this.start = start;
        this.end = end;
        this.diagnostics = diagnostics;
        callback = OnEvent;
        // Win32 system events 0x0A to 0x0F cover move/size start and end and drag-drop start and
        // end. Flag 0x0002 skips events raised by this process. Out-of-context callbacks arrive on
        // the constructing thread, which needs a message loop.
        systemHook = SetWinEventHook(0x0A, 0x0F, 0, callback, 0, 0, 0x0002);
        // Object drag events 0x8021 to 0x8026, starting with drag start, cancel and complete.
        objectHook = SetWinEventHook(0x8021, 0x8026, 0, callback, 0, 0, 0x0002);
        mouseCallback = OnMouse;
        // Hook type 14 is the global low-level mouse hook, so every mouse message in the session
        // passes through OnMouse before it reaches its target.
        mouseHook = SetWindowsHookEx(14, mouseCallback, GetModuleHandle(null), 0);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && !disposed)
        {
            // lParam points to the low-level hook structure laid out by MouseData; only the screen
            // point is read.
            var location = Marshal.PtrToStructure<MouseData>(data).Point;

            // 0x201 is a left-button press: remember where it happened and whether the root window
            // there is an Explorer folder window (CabinetWClass) or the desktop (Progman,
            // WorkerW).
            if (message == 0x201)
            {
                downPoint = location;
                // GetAncestor flag 2 walks up to the root window, so a click on a child list view
                // still yields the Explorer frame.
                downWindow = GetAncestor(WindowFromPoint(location), 2);
                var className = new StringBuilder(64);
                GetClassName(downWindow, className, className.Capacity);
                mouseDown = className.ToString() is "CabinetWClass" or "Progman" or "WorkerW";
                // A new press clears probing, so each press gets at most one probe.
                probing = false;
                dragSequence++;
            }
            else if (message == 0x202)
            {
                // 0x202 is the left-button release. Bumping the sequence voids any probe still
                // running for the released press.
                mouseDown = false;
                dragSequence++;
            }
            else if (message == 0x200 && mouseDown && !probing && !movingWindow &&
                     (Math.Abs(location.X - downPoint.X) >= 10 || Math.Abs(location.Y - downPoint.Y) >= 10))
            {
                // Reached on a mouse move (0x200) of at least 10 pixels on either axis. With a
                // press at (100,100), a move to (106,111) starts a probe because Y differs by 11,
                // while (105,109) does not.
                probing = true;
                // Copies are taken because the fields can change on the hook thread while the
                // probe runs.
                var sequence = dragSequence;
                var window = downWindow;
                var origin = downPoint;
                var thread = new Thread(() =>
                {
                    bool folder = false;

                    try
                    {
                        folder = ProbeFolder(window, origin);
                    }
                    catch
                    {
                    }

                    // The probe can outlast both the monitor and the application, so nothing is
                    // queued once either is going away.
                    if (disposed || dispatcher.HasShutdownStarted) return;
                    dispatcher.BeginInvoke(() =>
                    {
                        diagnostics?.Invoke(
                            $"Folder probe: {folder}; held: {mouseDown}; current: {dragSequence == sequence}; moving window: {movingWindow}");

                        // start fires only if the probe found a folder, the button is still held,
                        // no release or new press bumped the sequence, and no window move began
                        // meanwhile. All of these are read on the dispatcher thread.
                        if (!disposed && folder && mouseDown && dragSequence == sequence && !movingWindow)
                            start();
                    });
                })
                {
                    IsBackground = true,
                    Name = "Randmenue folder drag check"
                };
                // UI Automation and the Shell.Application COM objects are used from this thread,
                // and they need a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
        }

        // The message is always passed on and never swallowed, so the click still reaches
        // Explorer.
        return CallNextHookEx(mouseHook, code, message, data);
    }

    // UI Automation names the item under the press; Shell then confirms
    // that this item is the selected folder.
    private static bool ProbeFolder(nint hwnd, Native.Point origin)
    {
        // hwnd is the root window under the press; a non-Explorer process short-circuits before
        // any automation call.
        if (!IsExplorer(hwnd)) return false;

        try
        {
            var element = System.Windows.Automation.AutomationElement.FromPoint(
                new System.Windows.Point(origin.X, origin.Y));
            string? label = null;

            // Climbs at most eight ancestors from the hit element, looking for the list or data
            // item row that holds the file name.
            for (var depth = 0; element is not null && depth < 8; depth++)
            {
                var type = element.Current.ControlType;
                if (type == System.Windows.Automation.ControlType.ListItem ||
                    type == System.Windows.Automation.ControlType.DataItem)
                {
                    label = element.Current.Name;
                    break;
                }

                // A press on a title bar, tab or button means the drag is not of a file item.
                if (type == System.Windows.Automation.ControlType.TitleBar ||
                    type == System.Windows.Automation.ControlType.TabItem ||
                    type == System.Windows.Automation.ControlType.Button)
                    return false;

                element = System.Windows.Automation.TreeWalker.ControlViewWalker.GetParent(element);
            }

            if (string.IsNullOrEmpty(label)) return false;

            return ReadSelectedFolder(hwnd, label);
        }
        catch (Exception exception) when (exception is COMException or
            System.Windows.Automation.ElementNotAvailableException or InvalidOperationException or
            UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Keep the Shell connection on this STA thread until every COM object has
    // been released. Open Explorer windows are searched first, the desktop last.
    private static bool ReadSelectedFolder(nint hwnd, string label)
    {
        dynamic? app = null;
        dynamic? windows = null;

        try
        {
            // Shell.Application is created late-bound from its ProgID, so every later call goes
            // through dynamic COM dispatch.
            app = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!);
            windows = app!.Windows();
            int count = windows!.Count;

            for (var index = 0; index < count; index++)
            {
                object? window = null;

                try
                {
                    window = windows.Item(index);

                    // Only the window whose HWND matches the pressed window is checked for a
                    // matching selection; errors from closing windows are skipped for that index
                    // alone.
                    if (new IntPtr((long)((dynamic)window!).HWND) == hwnd && SelectedItemIsFolder(window, label))
                        return true;
                }
                catch (Exception exception) when (exception is COMException or
                    Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                }
                finally
                {
                    Release(window);
                }
            }

            object location = 0;
            object root = 0;
            var desktopHandle = 0;
            object? desktop = null;

            try
            {
                // FindWindowSW with class 8 (the desktop) and option 1 (return a dispatch object)
                // returns the desktop's shell view when no Explorer window matched.
                desktop = windows.FindWindowSW(ref location, ref root, 8, out desktopHandle, 1);
                return desktop is not null && SelectedItemIsFolder(desktop, label);
            }
            catch (Exception exception) when (exception is COMException or
                Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                return false;
            }
            finally
            {
                Release(desktop);
            }
        }
        catch (Exception exception) when (exception is COMException or
            Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return false;
        }
        finally
        {
            // Released in reverse order of creation, after any window and desktop objects were
            // released in their own finally blocks.
            Release((object?)windows);
            Release((object?)app);
        }
    }

    // Explorer can have no selection in a drag to empty space. A name match
    // proves the selected row was the row under the cursor.
    private static bool SelectedItemIsFolder(object window, string label)
    {
        object? document = null;
        object? selected = null;
        object? item = null;

        try
        {
            document = ((dynamic)window).Document;
            selected = ((dynamic)document!).SelectedItems();

            // Zero or several selected items return false, so a multi-select drag never counts as
            // a single folder drag.
            if ((int)((dynamic)selected!).Count != 1)
                return false;

            item = ((dynamic)selected).Item(0);

            string path = ((dynamic)item!).Path;
            // The selected item's label must equal the UI Automation row name, ignoring case, and
            // ShellItems.MenuFolder must return a value for its path.
            return string.Equals(
                       ShellItems.Label(path),
                       label,
                       StringComparison.CurrentCultureIgnoreCase) &&
                   ShellItems.MenuFolder(path) is not null;
        }
        finally
        {
            Release(item);
            Release(selected);
            Release(document);
        }
    }

    private static void Release(object? value)
    {
        // Non-COM values and null pass through untouched, so callers can release objects that were
        // never assigned.
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }

    private void OnEvent(nint hook, uint eventType, nint hwnd, int objectId, int childId, uint threadId, uint time)
    {
        // Hook callbacks can still be delivered after Dispose has started, so they are ignored
        // here.
        if (disposed) return;

        // A window move or resize is starting (0x0A): end any drag state and block new starts
        // until 0x0B clears movingWindow.
        if (eventType == 0x0A)
        {
            movingWindow = true;
            dispatcher.BeginInvoke(end);
            return;
        }

        if (eventType == 0x0B)
        {
            movingWindow = false;
            return;
        }

        // Drag-drop end (0x0F) and object drag cancel (0x8022) or complete (0x8023) all end the
        // drag.
        if (eventType is 0x0F or 0x8022 or 0x8023)
        {
            dispatcher.BeginInvoke(end);
            return;
        }

        // A system drag-drop start (0x0E) or object drag start (0x8021) owned by an Explorer
        // process starts directly, without the mouse probe.
        if ((eventType == 0x0E || eventType == 0x8021) && !movingWindow && IsExplorer(hwnd))
            dispatcher.BeginInvoke(start);
    }

    private static bool IsExplorer(nint hwnd)
    {
        // Events may carry no window; the foreground window is then taken as the source.
        if (hwnd == IntPtr.Zero) hwnd = GetForegroundWindow();
        GetWindowThreadProcessId(hwnd, out var process);

        try
        {
            using var proc = System.Diagnostics.Process.GetProcessById((int)process);
            return string.Equals(proc.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or System.ComponentModel.Win32Exception or
            InvalidOperationException)
        {
            // The window can close before Explorer's process can be opened.
            return false;
        }
    }

    public void Dispose()
    {
        // Set first, so callbacks and probe threads that are already in flight stop acting before
        // the hooks are removed.
        disposed = true;
        if (systemHook != IntPtr.Zero) UnhookWinEvent(systemHook);
        if (objectHook != IntPtr.Zero) UnhookWinEvent(objectHook);
        if (mouseHook != IntPtr.Zero) UnhookWindowsHookEx(mouseHook);
        // Keeps both delegates reachable until every hook that points at them has been removed.
        GC.KeepAlive(callback);
        GC.KeepAlive(mouseCallback);
    }

    private delegate void WinEventProc(
        nint hook,
        uint eventType,
        nint hwnd,
        int objectId,
        int childId,
        uint threadId,
        uint time);

    private delegate nint MouseProc(int code, nint message, nint data);

    /// <summary>
    /// Mirrors the low-level mouse hook structure field for field, so PtrToStructure reads Point at
    /// the right offset.
    /// </summary>
    private struct MouseData
    {
        public Native.Point Point;
        public uint Mouse;
        public uint Flags;
        public uint Time;
        public nuint Extra;
    }
}

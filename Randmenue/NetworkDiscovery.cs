using System.Runtime.InteropServices;

namespace Randmenue;

/// <summary>
/// Lists the computers of Windows' "Network" folder on a background STA thread, so a slow network
/// provider never blocks the bar. One query runs at a time, and each state is published as an
/// immutable NetworkSnapshot whose revision grows with every change.
/// </summary>
internal sealed class NetworkDiscovery
{
    /// <summary>Namespace 18 of Shell.Application is Explorer's "Network" folder.</summary>
    internal static NetworkDiscovery Shared { get; } = new(QueryShell);

    private readonly Func<IEnumerable<NetworkComputer>> query;
    private readonly object sync = new();
    private NetworkSnapshot snapshot = new([], false, null, 0);
    private DateTime lastFinished = DateTime.MinValue;
    private bool running;

    internal NetworkDiscovery(Func<IEnumerable<NetworkComputer>> query) => this.query = query;

    internal NetworkSnapshot Snapshot { get { lock (sync) return snapshot; } }

    /// <summary>
    /// Returns at once. Without force a query starts only when none has finished within the last
    /// minute, so the dashboard's one-second timer does not flood the network; a query that is
    /// still running is never joined by a second one.
    /// </summary>
    internal void Refresh(bool force = false)
    {
        lock (sync)
        {
            if (running || !force && DateTime.UtcNow - lastFinished < TimeSpan.FromMinutes(1)) return;
            running = true;
            snapshot = snapshot with { Searching = true, Revision = snapshot.Revision + 1 };
        }
        var thread = new Thread(() =>
        {
            IReadOnlyList<NetworkComputer>? found = null;
            try { found = Normalize(query()); }
            // Any provider failure is reported in the snapshot; an exception escaping this thread
            // would end the whole program.
            catch (Exception) { }
            lock (sync)
            {
                // A failure keeps the last known list, so the dashboard does not go blank while
                // the network is briefly unreachable.
                snapshot = new(found ?? snapshot.Computers, false,
                    found is null ? "Das Netzwerk konnte nicht durchsucht werden. Bitte später erneut aktualisieren." : null,
                    snapshot.Revision + 1);
                lastFinished = DateTime.UtcNow;
                running = false;
            }
        })
        {
            IsBackground = true,
            Name = "Randmenue network discovery"
        };
        // The Shell automation objects need an STA thread; where that is not available the query
        // still runs, which keeps the same code usable outside Windows.
        thread.TrySetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Keeps computer roots only (\\NAME, no share paths and no URLs), one per path ignoring case
    /// and a trailing backslash; the first occurrence wins.
    /// </summary>
    internal static IReadOnlyList<NetworkComputer> Normalize(IEnumerable<NetworkComputer> computers) =>
        computers.Select(computer => computer with { Path = computer.Path.TrimEnd('\\') })
            .Where(computer => computer.Path.StartsWith(@"\\", StringComparison.Ordinal)
                && computer.Path.IndexOfAny(['\\', '/'], 2) < 0)
            .DistinctBy(computer => computer.Path, StringComparer.OrdinalIgnoreCase).ToArray();

    private static IEnumerable<NetworkComputer> QueryShell()
    {
        var found = new List<NetworkComputer>();
        dynamic? shell = null, folder = null, items = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!);
            folder = shell!.NameSpace(18);
            if (folder is null) return found;
            items = folder.Items();
            int count = items!.Count;
            for (var index = 0; index < count; index++)
            {
                dynamic? item = null;
                try
                {
                    item = items.Item(index);
                    found.Add(new NetworkComputer((string)item!.Name, (string)item.Path));
                }
                finally { Release(item); }
            }
            return found;
        }
        finally
        {
            // Released in the reverse order of creation, as FolderDragMonitor does.
            Release(items);
            Release(folder);
            Release(shell);
        }
    }

    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}

/*
 * Describes a drive's space and state. For network drives it serves a cached snapshot while a
 * background task refreshes it at most once per interval, so Read does not wait on the drive
 * itself.
 */
using System;
using System.IO;
using System.Threading.Tasks;
namespace Randmenue;

internal sealed record DriveSnapshot(string Root, string Label, bool Ready, long Total, long Free, bool IsNetwork = false, string UnavailableText = "Kein Medium")
{
    /// <summary>
    /// A total of 100 with 25 free gives 0.75; a total of zero gives 0.
    /// </summary>
    public double UsedFraction => Total <= 0 ? 0 : Math.Clamp(1 - (double)Free / Total, 0, 1);
}

internal sealed class NetworkDriveProbe(string root, Func<DriveSnapshot> read, TimeSpan? interval = null)
{
    private readonly Func<DriveSnapshot> read = read;
    private readonly TimeSpan interval = interval ?? TimeSpan.FromSeconds(10);
    private DriveSnapshot snapshot = new(root, "Netzlaufwerk", false, 0, 0, true, "Verbindung wird geprüft …");
    private bool running;
    private DateTime nextRefresh;
    private readonly object sync = new();

    internal DriveSnapshot Read()
    {
        lock (sync)
        {
            // The running flag keeps at most one refresh in flight; until the first one finishes,
            // callers get the placeholder.
            if (!running && DateTime.UtcNow >= nextRefresh)
            {
                running = true;
                _ = Task.Run(() =>
                {
                    DriveSnapshot value;
                    try { value = read(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { value = new DriveSnapshot(snapshot.Root, "Netzlaufwerk", false, 0, 0, true, "Netzlaufwerk nicht erreichbar"); }
                    // The next refresh is timed from completion, not from start.
                    lock (sync) { snapshot = value; nextRefresh = DateTime.UtcNow + interval; running = false; }
                });
            }
            return snapshot;
        }
    }
}

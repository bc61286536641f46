using System.IO;

namespace Randmenue;

internal sealed partial class DriveDashboard
{
    /// <summary>
    /// Reads every drive once. Network drives go through their own NetworkDriveProbe, which
    /// answers at once with the last known state, so a slow share never holds up the list.
    /// </summary>
    internal static IReadOnlyList<DriveSnapshot> Capture()
    {
        var snapshots = new List<DriveSnapshot>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType == DriveType.Network)
                snapshots.Add(networkDrives.GetOrAdd(drive.Name,
                    root => new NetworkDriveProbe(root, () => Read(new DriveInfo(root)))).Read());
            // A drive without a medium, such as an empty card reader, stays listed as not ready.
            else snapshots.Add(drive.IsReady ? Read(drive) : new DriveSnapshot(drive.Name, "", false, 0, 0));
        }
        return snapshots;
    }

    /// <summary>
    /// Throws IOException for a drive that is not ready, which the network probe turns into its
    /// unreachable state.
    /// </summary>
    private static DriveSnapshot Read(DriveInfo drive) =>
        new(drive.Name, drive.VolumeLabel, true, drive.TotalSize, drive.AvailableFreeSpace, drive.DriveType == DriveType.Network);
}

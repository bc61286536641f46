/*
 * Checks the network drive probe and network discovery through injected query delegates. A
 * ManualResetEventSlim holds a query in flight, and Interlocked and Volatile counters let the test
 * thread see how many queries actually started. SpinWait.SpinUntil with a timeout waits on the
 * background work instead of sleeping for a fixed time, and a false result fails the assert.
 */
using System.IO;

namespace Randmenue.Tests;

/// <summary>The network drive probe and the network discovery behind the dashboards (job 3).</summary>
public sealed class NetworkTests
{
    /// <summary>
    /// The value 400 here is what Free reports once the probe is ready.
    /// </summary>
    private static readonly DriveSnapshot Share = new(@"N:\", "Freigabe", true, 1000, 400, true);

    [Fact]
    public void DriveProbeAnswersAtOnceAndKeepsOneQueryOutstanding()
    {
        using var release = new ManualResetEventSlim();
        var queries = 0;
        // The query waits at most five seconds, so a failing test cannot block forever.
        var probe = new NetworkDriveProbe(@"N:\", () => { Interlocked.Increment(ref queries); release.Wait(5000); return Share; });

        // Read returns at once with a placeholder that is not Ready but is marked as network,
        // while the query runs in the background.
        var placeholder = probe.Read();
        Assert.True(!placeholder.Ready && placeholder.IsNetwork);
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref queries) == 1, 2000));
        for (var i = 0; i < 20; i++) probe.Read();
        // While the first query is outstanding, no second one may start.
        Assert.False(SpinWait.SpinUntil(() => Volatile.Read(ref queries) > 1, 200));
        release.Set();

        Assert.True(SpinWait.SpinUntil(() => probe.Read().Ready, 2000));
        // The tuple checks the real free value and that still only one query ran in total.
        Assert.Equal((400, 1), (probe.Read().Free, Volatile.Read(ref queries)));
    }

    [Fact]
    public void DriveProbeShowsAnUnreachableShareAndRecoversWhenItReturns()
    {
        var online = 0;
        // The query throws while online is zero; the probe must report the share as unreachable
        // and later recover once the flag flips, so a failed query does not stop later ones.
        var probe = new NetworkDriveProbe(@"N:\", () => Volatile.Read(ref online) == 0 ? throw new IOException("offline") : Share, TimeSpan.Zero);
        Assert.True(SpinWait.SpinUntil(() => probe.Read().UnavailableText == "Netzlaufwerk nicht erreichbar", 2000));
        Volatile.Write(ref online, 1);
        Assert.True(SpinWait.SpinUntil(() => probe.Read().Ready, 2000));
    }

    [Fact]
    public void NormalizeKeepsOneRootPerComputer()
    {
        // Expected: the case and trailing backslash duplicate, the URL and the share path are
        // dropped, the first name is kept and order is preserved.
        var computers = NetworkDiscovery.Normalize([
            new("NAS", @"\\NAS"), new("Doppelt", @"\\nas\"), new("Web", "https://example.invalid"),
            new("Freigabe", @"\\NAS\share"), new("PC", @"\\PC")]);
        Assert.Equal([new NetworkComputer("NAS", @"\\NAS"), new NetworkComputer("PC", @"\\PC")], computers);
    }

    [Fact]
    public void RefreshReturnsAtOnceAndRunsOneQueryAtATime()
    {
        using var release = new ManualResetEventSlim();
        var queries = 0;
        var discovery = new NetworkDiscovery(() =>
        {
            Interlocked.Increment(ref queries);
            release.Wait(5000);
            return [new NetworkComputer("Test-NAS", @"\\Test-NAS")];
        });

        discovery.Refresh();
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref queries) == 1, 2000));
        Assert.True(discovery.Snapshot.Searching);
        // Forced refreshes during the outstanding query must not start another; the query count of
        // one is asserted below.
        for (var i = 0; i < 20; i++) discovery.Refresh(true);
        release.Set();

        Assert.True(SpinWait.SpinUntil(() => !discovery.Snapshot.Searching, 2000));
        Assert.Equal("Test-NAS", discovery.Snapshot.Computers.Single().Name);
        // A finished query holds off unforced refreshes, such as the dashboard's timer: a started
        // one would raise the revision before Refresh returns.
        var revision = discovery.Snapshot.Revision;
        discovery.Refresh();
        Assert.Equal((revision, 1), (discovery.Snapshot.Revision, Volatile.Read(ref queries)));
    }

    [Fact]
    public void AFailureKeepsTheLastListAndReportsAnError()
    {
        var fail = false;
        var discovery = new NetworkDiscovery(() => Volatile.Read(ref fail) ? throw new IOException("kein Netz") : [new NetworkComputer("NAS", @"\\NAS")]);
        discovery.Refresh();
        Assert.True(SpinWait.SpinUntil(() => discovery.Snapshot is { Searching: false, Computers.Count: 1 }, 2000));
        var revision = discovery.Snapshot.Revision;

        Volatile.Write(ref fail, true);
        discovery.Refresh(true);

        // Waits until the revision has risen by more than one: the forced search starting and then
        // ending with the error.
        Assert.True(SpinWait.SpinUntil(() => discovery.Snapshot.Revision > revision + 1, 2000));
        Assert.Equal((1, false), (discovery.Snapshot.Computers.Count, discovery.Snapshot.Searching));
        Assert.NotNull(discovery.Snapshot.Error);
    }
}

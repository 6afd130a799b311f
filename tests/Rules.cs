/*
 * Tests the single rules beneath the jobs: the snapshot's sequence and report state through
 * CheckAndReport, the two preconditions of Inspect, the level DashboardStatus.Build gives each
 * evidence case, the local proxy's answer when DoH cannot be reached, and the checks Wire and
 * Provision make on answers and resolver URLs.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DorteRix.Kid.Tests;

// The rules and error paths that the jobs rest on.
public class Rules : Harness
{
    /// <summary>
    /// Reads the snapshot file that CheckAndReport wrote for this installation.
    /// </summary>
    static StatusSnapshot Snapshot(Provision provision) => JsonSerializer.Deserialize<StatusSnapshot>(File.ReadAllText(WindowsHeartbeat.SnapshotPath(provision.installation_id)))!;

    [Fact]
    public async Task CheckAndReportKeepsTheSnapshotState()
    {
        // Without a pairing, CheckAndReport fails before touching any file.
        Assert.Equal("Pair this PC first.", (await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsHeartbeat.CheckAndReport(CancellationToken.None, false))).Message);
        var provision = await Pair();
        await WindowsHeartbeat.CheckAndReport(CancellationToken.None, false);
        await WindowsHeartbeat.CheckAndReport(CancellationToken.None, false);
        // Two calls number the observations 1 and 2, and both reports are sent.
        Assert.Equal(("sent", 2L), (Snapshot(provision).report_state, Snapshot(provision).observation.sequence));
        // A report that the server refuses stays "failed" in the snapshot and fails the check.
        var state = Store.Load();
        // A 43-character token that no installation has, so the server answers 401 to the report.
        state.Provision = provision with { request_token = new string('x', 43) };
        Store.Save(state);
        await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsHeartbeat.CheckAndReport(CancellationToken.None, false));
        // The refused third report still advances the sequence to 3, and the snapshot ends as
        // "failed".
        Assert.Equal(("failed", 3L), (Snapshot(provision).report_state, Snapshot(provision).observation.sequence));
    }

    [Fact]
    public async Task InspectNeedsTheBackupAndTheLocalPairOnEveryAdapter()
    {
        var backup = Path.Combine(Store.Root, "dns-backup.json");
        File.WriteAllText("/etc/resolv.conf", "nameserver 127.0.0.1\nnameserver ::1\n");
        // The loopback pair alone is not enough without a backup.
        await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsHeartbeat.Manage("Inspect", CancellationToken.None));
        File.WriteAllText(backup, "{}");
        await WindowsHeartbeat.Manage("Inspect", CancellationToken.None);
        File.WriteAllText("/etc/resolv.conf", "nameserver 127.0.0.1\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsHeartbeat.Manage("Inspect", CancellationToken.None));
        File.Delete(backup);
    }

    [Fact]
    public void DashboardGreenOnlyOnFreshEvidence()
    {
        var now = DateTimeOffset.UtcNow;
        // The defaults give a sent report, an observation from now, and applied revision 4 equal
        // to desired revision 4.
        StatusSnapshot Snap(string report = "sent", DateTimeOffset? observed = null, long? applied = 4) => new("id", now, new(1, observed ?? now, true, true, "configured", "unsupported", "unknown", applied), 4, report);
        DashboardState Build(bool? running = true, StatusSnapshot? snapshot = null) => DashboardStatus.Build(true, running, now.AddMinutes(-1), now, true, now, snapshot ?? Snap(), now);
        Assert.Equal(StatusLevel.Green, Build().Level);
        // A stopped service makes the whole state red.
        Assert.Equal(StatusLevel.Red, Build(running: false).Level);
        Assert.Equal(StatusLevel.Red, Build(snapshot: Snap(report: "failed")).Items[4].Level);
        // An observation two minutes old turns item 2 yellow, and applied revision 3 below desired
        // 4 turns item 3 yellow.
        Assert.Equal(StatusLevel.Yellow, Build(snapshot: Snap(observed: now.AddMinutes(-2))).Items[2].Level);
        Assert.Equal(StatusLevel.Yellow, Build(snapshot: Snap(applied: 3)).Items[3].Level);
        // With no pairing and no evidence, every item is yellow.
        Assert.All(DashboardStatus.Build(false, true, null, null, null, null, null, now).Items, item => Assert.Equal(StatusLevel.Yellow, item.Level));
    }

    [Fact]
    public async Task ResolverAnswersServfailWhenDohIsUnreachable()
    {
        await Pair();
        var state = Store.Load(); state.Bootstrap = [IPAddress.IPv6Loopback.ToString()]; Store.Save(state);
        using var stop = new CancellationTokenSource();
        var proxy = new DnsProxy();
        var run = proxy.Run(stop.Token);
        var query = Wire.Query(Guid.NewGuid().ToString("N") + ".dns-check.dorterix.example");
        using var client = new UdpClient();
        client.Client.ReceiveTimeout = 15000;
        client.Send(query, query.Length, new IPEndPoint(IPAddress.Loopback, 53));
        IPEndPoint? from = null;
        var answer = client.Receive(ref from);
        stop.Cancel(); proxy.Dispose();
        // The RCODE is the low four bits of header byte 3, and 2 is SERVFAIL.
        Assert.Equal(2, answer[3] & 0xF);
        Assert.Contains("upstream_errors", File.ReadAllText(Path.Combine(Store.Root, "service-health.json")));
    }

    [Fact]
    public void WireAndProvisionRefuseWhatTheFilterDidNotSay()
    {
        var query = Wire.Query("a.dns-check.dorterix.example");
        // 0x83 in byte 3 sets RCODE 3, NXDOMAIN, with the recursion-available bit.
        var nxdomain = Wire.Failure(query); nxdomain[3] = 0x83;
        // NXDOMAIN is rejected for a canary expected to resolve and accepted for one expected to
        // be blocked.
        Assert.Throws<IOException>(() => Wire.Canary(query, nxdomain, blocked: false));
        Wire.Canary(query, nxdomain, blocked: true);
        // Flipping one bit of the ID makes the answer fail to match the query.
        var otherId = (byte[])nxdomain.Clone(); otherId[0] ^= 1;
        Assert.Throws<IOException>(() => Wire.Validate(query, otherId));
        // The arguments are resolver URL, request token and installation id; a resolver host other
        // than the filter's is refused.
        Assert.Throws<InvalidOperationException>(() => new Provision("https://dns.other.example/dns-query/" + new string('a', 43), new string('b', 43), Guid.NewGuid().ToString()).Resolver());
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DorteRix.Kid.Tests;

// One test a job, each started as its user starts it.
public class Jobs : Harness
{
    [Fact]
    public void PairByQrCodeAndCopyLink()
    {
        using var window = new Window();
        // The window starts pairing without a click, and the link becomes visible once the QR code
        // is ready.
        Until(() => window.Visible("pairingLink"), what: "QR code");
        var link = window.Text("pairingLink");
        Assert.NotNull(window.Field<PictureBox>("qr").Image);
        window.Click("Copy pairing link");
        Assert.Equal(link, OnUi(Clipboard.GetText));
        // The label reads "Matching code: " followed by six digits. Binding needs both the link
        // and this code; a different code gets 403.
        var code = window.Text("confirmation").Replace("Matching code: ", "");
        Parent($"bind {link} {code}");
        // The window keeps polling, and once the parent binds, the poll returns the provision and
        // the store saves it.
        Until(() => Store.Load().Provision != null, what: "pairing saved");
        Until(() => window.Idle);
        // After pairing, the window switches back to the Status tab, index 0.
        Assert.Equal(0, OnUi(() => window.Field<TabControl>("tabs").SelectedIndex));
        Assert.StartsWith("Parent approved this PC.", window.Status);
    }

    [Fact]
    public void ExpiredPairingShowsItsMessageAndRetryMakesANewQrCode()
    {
        using var window = new Window();
        Until(() => window.Visible("pairingLink"), what: "QR code");
        var link = window.Text("pairingLink");
        // Revoking makes the next poll answer 410, which the window shows as the expiry message
        // while hiding the link.
        Parent($"revoke {link}");
        Until(() => window.Status == new PairingExpiredException().Message, what: "expiry message");
        Assert.False(window.Visible("pairingLink"));
        window.Do("Show QR code / retry pairing");
        Assert.True(window.Visible("pairingLink"));
        // Retrying opens a new session, whose link carries a new token.
        Assert.NotEqual(link, window.Text("pairingLink"));
    }

    [Fact]
    public async Task TestAndEnableDns()
    {
        var provision = await Pair();
        using var window = new Window();
        // 120 s covers up to 30 s of waiting for the service plus the DNS checks and the report.
        Assert.StartsWith("DNS checks passed", window.Do("Test and enable DNS", 120));
        Assert.True(File.Exists(Path.Combine(Store.Root, "dns-backup.json")));
        Assert.Contains("RUNNING", Run("sc", "query DorteRixKidPrototype").Output);
        // Exactly the two nameserver lines, in this order, and nothing else.
        Assert.Equal(["nameserver 127.0.0.1", "nameserver ::1"], File.ReadAllLines("/etc/resolv.conf").Where(l => l.StartsWith("nameserver")));
        // Enabling DNS also sends a report, and that report is verified.
        Assert.True(LastReport(provision).GetProperty("verified").GetBoolean());
    }

    [Fact]
    public async Task CheckConnectionWithDnsOnAndOff()
    {
        var provision = await Pair();
        using var window = new Window();
        // Before Enable, the check still reports to the parent but cannot verify protection.
        Assert.StartsWith("Protection was not verified. Parent status updated", window.Do("Check connection"));
        Assert.False(LastReport(provision).GetProperty("verified").GetBoolean());
        window.Do("Test and enable DNS", 120);
        // Raises the installation's desired revision to 2 before checking again.
        Parent($"policy {provision.installation_id} 2");
        Assert.Contains("Latest policy verified.", window.Do("Check connection"));
        // The report sent after that check carries applied revision 2.
        Assert.Equal(2, LastReport(provision).GetProperty("applied_policy_revision").GetInt64());
    }

    [Fact]
    public async Task RemoveDnsRestoresPreviousSettings()
    {
        // Captured before pairing and Enable, so it is the state Remove must bring back.
        var before = File.ReadAllText("/etc/resolv.conf");
        var provision = await Pair();
        using var window = new Window();
        window.Do("Test and enable DNS", 120);
        Assert.Equal("Previous DNS settings restored. Pairing is retained.", window.Do("Remove DNS and restore previous settings"));
        Assert.Equal(before, File.ReadAllText("/etc/resolv.conf"));
        // The adapter's servers came from DHCP, and it follows DHCP again: no static NameServer is left.
        Assert.Null(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\eth0", "NameServer", null));
        // Remove also stops the service and deletes the backup.
        Assert.Contains("STOPPED", Run("sc", "query DorteRixKidPrototype").Output);
        Assert.False(File.Exists(Path.Combine(Store.Root, "dns-backup.json")));
        // The last report is the one sent as not configured after DNS was removed.
        Assert.False(LastReport(provision).GetProperty("configured").GetBoolean());
    }

    [Fact]
    public async Task ForgetLocalPairing()
    {
        await Pair();
        using var window = new Window();
        // A backup file, even an empty "{}", makes DNS count as enabled, so Forget refuses.
        File.WriteAllText(Path.Combine(Store.Root, "dns-backup.json"), "{}");
        // Each Answer is started before the click whose message box it closes.
        window.Answer(DialogResult.OK);
        Assert.Equal("Remove DNS before forgetting pairing.", window.Do("Forget local pairing"));
        File.Delete(Path.Combine(Store.Root, "dns-backup.json"));
        window.Answer(DialogResult.Cancel);
        // Cancelling the confirmation keeps the pairing.
        window.Do("Forget local pairing");
        Assert.NotNull(Store.Load().Provision);
        window.Answer(DialogResult.OK);
        Assert.StartsWith("Local pairing forgotten.", window.Do("Forget local pairing"));
        Assert.Null(Store.Load().Provision);
    }

    [Fact]
    public async Task StatusDashboardFromTheFilesOnDisk()
    {
        var provision = await Pair();
        var now = DateTimeOffset.UtcNow;
        // Service health started a minute ago and updated now. Together with a sent snapshot, a
        // backup and the loopback resolv.conf below, every card has fresh evidence.
        File.WriteAllText(Path.Combine(Store.Root, "service-health.json"), JsonSerializer.Serialize(new { started = now.AddMinutes(-1), updated = now }));
        File.WriteAllText(WindowsHeartbeat.SnapshotPath(provision.installation_id), JsonSerializer.Serialize(new StatusSnapshot(provision.installation_id, now, new(1, now, true, true, "configured", "unsupported", "unknown", null), null, "sent")));
        File.WriteAllText(Path.Combine(Store.Root, "dns-backup.json"), "{}");
        File.WriteAllText("/etc/resolv.conf", "nameserver 127.0.0.1\nnameserver ::1\n");
        using var window = new Window();
        Assert.Equal(["Status", "Setup & recovery"], OnUi(() => window.Field<TabControl>("tabs").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray()));
        var dashboard = window.Field<StatusDashboard>("dashboard");
        OnUi(dashboard.RefreshStatus).Wait();
        // Skip(1) passes over the first panel, so cards[1] and cards[4] are the second and fifth
        // cards.
        var cards = OnUi(() => dashboard.Controls[0].Controls.OfType<Panel>().Skip(1).Take(5).Select(p => string.Join("|", p.Controls.Cast<Control>().Select(c => c.Text))).ToArray());
        Assert.Contains("GREEN · Configured", cards[1]);
        Assert.Contains("GREEN · Server updated", cards[4]);
        // The dashboard's own Setup & recovery button switches to tab 1.
        OnUi(() => { dashboard.Controls[0].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Setup & recovery").PerformClick(); return 0; });
        Assert.Equal(1, OnUi(() => window.Field<TabControl>("tabs").SelectedIndex));
    }

    [Fact]
    public async Task LocalDnsResolverService()
    {
        await Pair(bootstrap: true);
        // The service is started directly, without Enable, so the adapters keep their settings and
        // the service reaches the resolver through the bootstrap addresses.
        Assert.Equal(0, Run("sc", "start DorteRixKidPrototype").Code);
        // Allowed canary 192.0.2.80 and blocked NXDOMAIN, over UDP and TCP on 127.0.0.1 and ::1.
        Until(() => { try { Heartbeat.CheckListeners(CancellationToken.None).Wait(); return true; } catch { return false; } }, what: "DNS listeners");
        // Gives the service time to write its counts to service-health.json.
        Thread.Sleep(2500);
        var counts = JsonDocument.Parse(File.ReadAllText(Path.Combine(Store.Root, "service-health.json"))).RootElement.GetProperty("counts");
        // At least 4 replies per protocol: two addresses times two queries, the allowed canary and
        // the blocked one.
        Assert.True(counts.GetProperty("udp_replied").GetInt64() >= 4 && counts.GetProperty("tcp_replied").GetInt64() >= 4, counts.ToString());
    }

    [Fact]
    public async Task ServiceHeartbeatReports()
    {
        var provision = await Pair(bootstrap: true);
        Assert.Equal(0, Run("sc", "start DorteRixKidPrototype").Code);
        // Run checks once before its first delay, so the snapshot reaches "sent" well within 60 s,
        // after exactly one report.
        Until(() => File.Exists(WindowsHeartbeat.SnapshotPath(provision.installation_id)) && File.ReadAllText(WindowsHeartbeat.SnapshotPath(provision.installation_id)).Contains("\"sent\""), 60, "heartbeat");
        Assert.Equal(1, Parent("show " + provision.installation_id).GetProperty("reports").GetInt32());
    }

    [Fact]
    public async Task EnrollWithCodeOrLink()
    {
        await Enrollment.Pair("dorterix-kid://pair/" + Parent("code").GetProperty("code").GetString());
        Assert.NotNull(Store.Load().Provision);
        // A second pairing is refused while one is stored.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => Enrollment.Pair(Parent("code").GetProperty("code").GetString()!));
        Assert.Equal("Remove DNS and forget the previous pairing first.", again.Message);
        Store.Forget();
        // A code of the wrong form is refused with its own message.
        var malformed = await Assert.ThrowsAsync<InvalidOperationException>(() => Enrollment.Pair("ABC-DEF"));
        Assert.Equal("Enter the 12-character code from the parent account.", malformed.Message);
        // An expired code keeps its retry key for the next try.
        var expired = Parent("code 0").GetProperty("code").GetString()!;
        await Assert.ThrowsAsync<InvalidOperationException>(() => Enrollment.Pair(expired));
        // The retry key and the pending code survive both failures, so a later attempt repeats the
        // same request.
        var retry = Store.Load().Retry;
        await Assert.ThrowsAsync<InvalidOperationException>(() => Enrollment.Pair(expired));
        Assert.Equal(retry, Store.Load().Retry);
        Assert.Equal(expired, Store.Load().PendingCode);
    }

    [Fact]
    public async Task ReportStatusToTheParent()
    {
        var provision = await Pair();
        // Sends a status of configured but not verified.
        await Enrollment.Report(true, false);
        var status = Parent("show " + provision.installation_id).GetProperty("status");
        Assert.True(status.GetProperty("configured").GetBoolean());
        Assert.False(status.GetProperty("verified").GetBoolean());
    }

    [Fact]
    public async Task PreflightPassesAgainstTheResolver()
    {
        await Pair(bootstrap: true);
        using var transport = new DohTransport(Store.Load());
        // Preflight reaches the resolver through the bootstrap addresses saved by Pair.
        await transport.Preflight();
    }
}

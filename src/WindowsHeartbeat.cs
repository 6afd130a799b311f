/*
 * Points every active adapter at a local DNS resolver service, checks that it stays that way, and
 * reports the result to the server. Manage runs netsh and sc through Command. Its shared state is
 * dns-backup.json: Inspect treats the file's presence as DNS being enabled, and it holds each
 * adapter's earlier static servers, which Disable restores before deleting the file.
 * CheckAndReport uses Manage("Inspect") as its DNS probe, numbers each observation from the
 * previous status snapshot, and records the report's progress in that snapshot. Run repeats
 * CheckAndReport every Heartbeat.Interval until it is cancelled.
 */
namespace DorteRix.Kid;

using Microsoft.Win32;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;

// Windows side of the heartbeat: DNS settings through netsh, the service through sc, and the status snapshot.
public static class WindowsHeartbeat
{
    /// <summary>
    /// Service name passed to sc to start, stop and query the local resolver service.
    /// </summary>
    const string Service = "DorteRixKidPrototype";
    /// <summary>
    /// The loopback pair that every adapter must use. Inspect compares it as a set, and Enable
    /// removes it from the saved servers so it is never restored as a previous setting.
    /// </summary>
    static readonly string[] Local = ["127.0.0.1", "::1"];
    static string Backup => Path.Combine(Store.Root, "dns-backup.json");
    /// <summary>
    /// There is one snapshot per installation id, so a new pairing starts its sequence again at 1.
    /// </summary>
    public static string SnapshotPath(string installationId) => Path.Combine(Store.Root, $"status-{installationId}.json");

    // force: DNS was just removed, so the report goes out at once as not configured, without asking for policy or probing DNS.
    public static async Task<HeartbeatObservation> CheckAndReport(CancellationToken ct, bool force)
    {
        var provision = Store.Load().Provision ?? throw new InvalidOperationException("Pair this PC first.");
        using var http = Enrollment.Client();
        PolicyConfiguration? policy = null;
        // A failed configuration request leaves policy null and the check goes on. Only an
        // exception raised after cancellation escapes.
        if (!force) try { policy = await Heartbeat.Configuration(http, provision, ct); } catch (Exception) when (!ct.IsCancellationRequested) { }
        var path = SnapshotPath(provision.installation_id);
        long sequence = 0;
        // A missing or unreadable snapshot counts as sequence 0, so numbering restarts at 1.
        try { sequence = JsonSerializer.Deserialize<StatusSnapshot>(File.ReadAllText(path))?.observation.sequence ?? 0; } catch { }
        var observation = await Heartbeat.Observe(provision, sequence + 1, policy, force ? _ => throw new InvalidOperationException("DNS removed.") : c => Manage("Inspect", c), Heartbeat.Lookup, Heartbeat.CheckListeners, ct);
        // The snapshot is written as "sending" before the request. If the process ends during
        // Report, the snapshot stays "sending", and the new sequence is kept whether or not the
        // report gets through.
        var snapshot = new StatusSnapshot(provision.installation_id, DateTimeOffset.UtcNow, observation, policy?.desired_policy_revision, "sending");
        File.WriteAllText(path, JsonSerializer.Serialize(snapshot));
        // On failure the snapshot becomes "failed" and the exception is rethrown. After two sent
        // reports, a refused third one leaves ("failed", 3).
        try { await Heartbeat.Report(http, provision, observation, ct); }
        catch { File.WriteAllText(path, JsonSerializer.Serialize(snapshot with { report_state = "failed" })); throw; }
        File.WriteAllText(path, JsonSerializer.Serialize(snapshot with { report_state = "sent" }));
        return observation;
    }

    public static async Task Run(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Errors are swallowed only while ct is not cancelled, and after cancellation an
            // exception from CheckAndReport leaves Run. The first check runs at once, before any
            // delay, so a service start reports within seconds.
            try { await CheckAndReport(ct, force: false); } catch (Exception) when (!ct.IsCancellationRequested) { /* kept in the snapshot; the next tick retries */ }
            // Cancellation during the wait ends the loop quietly.
            try { await Task.Delay(Heartbeat.Interval, ct); } catch (OperationCanceledException) { return; }
        }
    }

    public static async Task Manage(string action, CancellationToken ct)
    {
        // Only adapters that are up count, minus loopback and tunnel. Inspect and Enable work on
        // this list, while Disable uses the adapter names saved in the backup instead.
        var adapters = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)).ToArray();
        switch (action)
        {
            case "Inspect":
                // Without the backup, DNS counts as not enabled even when the adapters already
                // show the loopback pair.
                if (!File.Exists(Backup)) throw new InvalidOperationException("DNS is not enabled. Use Test and enable DNS.");
                foreach (var adapter in adapters)
                    if (!adapter.GetIPProperties().DnsAddresses.Select(a => a.ToString()).OrderBy(a => a).SequenceEqual(Local.OrderBy(a => a)))
                        throw new InvalidOperationException($"{adapter.Name} does not use the local DorteRix DNS. Use Test and enable DNS again.");
                return;
            // The backup is written only when none exists, so a repeated Enable keeps the first
            // saved settings rather than the loopback pair. Each adapter's IPv4 and IPv6
            // NameServer values are split on commas and spaces into one list, and a missing
            // registry key reads as empty.
            case "Enable":
                // Only static servers are kept (Windows holds them in the registry as NameServer); an adapter or family without any follows DHCP again on Disable.
                if (!File.Exists(Backup))
                    File.WriteAllText(Backup, JsonSerializer.Serialize(adapters.ToDictionary(a => a.Name, a => new[] { "Tcpip", "Tcpip6" }.SelectMany(stack => $"{Registry.GetValue($@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{stack}\Parameters\Interfaces\{a.Id}", "NameServer", null)}".Split([',', ' '], StringSplitOptions.RemoveEmptyEntries)).Except(Local).ToArray())));
                // The service runs before any adapter is pointed at loopback; otherwise lookups
                // would go to a port with nothing answering.
                if (!await Running(ct))
                {
                    await Command("sc", $"start {Service}", ct);
                    for (var wait = 0; !await Running(ct); wait++)
                    {
                        // Checks come one second apart. The 31st check, after 30 delays, throws if
                        // the service is still not running.
                        if (wait == 30) throw new InvalidOperationException("The DorteRix DNS service did not start. Reinstall with Install.ps1, then retry.");
                        await Task.Delay(1000, ct);
                    }
                }
                foreach (var adapter in adapters)
                {
                    // Both families are set to static loopback, replacing any servers they had.
                    // register=none skips registering the PC in DNS, and validate=no skips netsh's
                    // check of the server.
                    await Command("netsh", $"interface ipv4 set dnsservers name=\"{adapter.Name}\" source=static address=127.0.0.1 register=none validate=no", ct);
                    await Command("netsh", $"interface ipv6 set dnsservers name=\"{adapter.Name}\" source=static address=::1 register=none validate=no", ct);
                }
                return;
            case "Disable":
                // A missing backup, or one holding JSON null, gives an empty map, so Disable still
                // stops the service and succeeds.
                var saved = File.Exists(Backup) ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Backup)) ?? [] : [];
                foreach (var (name, servers) in saved)
                    foreach (var family in new[] { "ipv4", "ipv6" })
                    {
                        // Saved servers are split by address family. IPAddress.Parse throws on an
                        // entry that is not an address, which stops Disable with the backup kept.
                        var mine = servers.Where(s => (IPAddress.Parse(s).AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) == (family == "ipv6")).ToArray();
                        // A family with no saved server goes back to DHCP.
                        if (mine.Length == 0) { await Command("netsh", $"interface {family} set dnsservers name=\"{name}\" source=dhcp", ct); continue; }
                        await Command("netsh", $"interface {family} set dnsservers name=\"{name}\" source=static address={mine[0]} register=none validate=no", ct);
                        for (var i = 1; i < mine.Length; i++) await Command("netsh", $"interface {family} add dnsservers name=\"{name}\" address={mine[i]} index={i + 1} validate=no", ct);
                    }
                if (await Running(ct)) await Command("sc", $"stop {Service}", ct);
                // The backup is deleted last, so a failure in any step above leaves it for another
                // Disable.
                File.Delete(Backup);
                return;
            default: throw new ArgumentException("Unknown action " + action, nameof(action));
        }
    }

    /// <summary>
    /// Returns true only when sc's standard output contains RUNNING. A stopped, pending or missing
    /// service counts as not running.
    /// </summary>
    static async Task<bool> Running(CancellationToken ct) => (await Command("sc", $"query {Service}", ct)).Contains("RUNNING");

    static async Task<string> Command(string file, string arguments, CancellationToken ct)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both streams are read while the process runs, so a full pipe cannot stop it from
        // exiting.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Cancelling ct ends the wait with an exception. After exit, a nonzero code throws with
        // the tool name, the first word of its arguments, the exit code and both outputs.
        await process.WaitForExitAsync(ct);
        // sc query answers 1060 for a service that is not installed; the callers read that as not running.
        if (process.ExitCode != 0 && !(file == "sc" && arguments.StartsWith("query") && process.ExitCode == 1060))
            throw new InvalidOperationException($"{file} {arguments.Split(' ')[0]} failed ({process.ExitCode}): {(await output + await error).Trim()} Run DorteRix Kid as administrator; if the service is missing, run Install.ps1, then retry.");
        // Only standard output is returned, and that is what Running searches.
        return await output;
    }
}

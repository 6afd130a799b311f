/*
 * Runs a local DNS forwarder on the IPv4 and IPv6 loopback addresses, port 53, over both UDP and
 * TCP. Each query is sent upstream as a DNS-over-HTTPS POST to the resolver stored in saved state.
 * The connection goes to the stored bootstrap IP addresses rather than through a name lookup.
 * DnsProxy builds its DohTransport from Store.Load with health.Http as the status callback, and
 * every listener loop funnels queries through Answer. A single 64-slot semaphore caps in-flight
 * UDP replies and TCP connections together.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Channels;

namespace DorteRix.Kid;

public sealed class DohTransport : IDisposable
{
    readonly HttpClient http;
    readonly Uri resolver;
    readonly Action<int>? responseStatus;
    /// <summary>
    /// Throws when there is no Provision or no bootstrap addresses; IPAddress.Parse also throws on
    /// any malformed stored entry.
    /// </summary>
    public DohTransport(SavedState state, Action<int>? responseStatus = null)
    {
        this.responseStatus = responseStatus;
        resolver = (state.Provision ?? throw new InvalidOperationException("Pair this PC first.")).Resolver();
        var addresses = state.Bootstrap.Select(IPAddress.Parse).ToArray();
        if (addresses.Length == 0) throw new InvalidOperationException("Test the resolver before installing DNS.");
        // Redirects are not followed and no proxy is used, so every connection passes through
        // ConnectCallback below; pooled connections are replaced after five minutes.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
        handler.ConnectCallback = async (context, ct) =>
        {
            // Refuses any connection that is not to the resolver's own host on port 443.
            if (context.DnsEndPoint.Host != resolver.Host || context.DnsEndPoint.Port != 443) throw new IOException("Unexpected upstream.");
            // Keep SSL host validation as the DoH hostname; connect by the stored IP.
            foreach (var ip in addresses)
            {
                var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(2));
                    await socket.ConnectAsync(new IPEndPoint(ip, 443), timeout.Token);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch { socket.Dispose(); if (ct.IsCancellationRequested) throw; }
            }
            throw new IOException("Cannot reach DoH. Remove DNS to refresh resolver addresses.");
        };
        // Because Send reads with ResponseHeadersRead, this 10 s timeout covers the request up to
        // the headers; the body has its own deadline below.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }
    public async Task<byte[]> Send(byte[] query, CancellationToken ct)
    {
        // Runs before any request is built, so anything it throws stops the send; its returned
        // index is not used here.
        Wire.QuestionEnd(query);
        using var request = new HttpRequestMessage(HttpMethod.Post, resolver);
        request.Content = new ByteArrayContent(query);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // The status is reported before any check, so refusals and failures also reach the health
        // record.
        responseStatus?.Invoke((int)response.StatusCode);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new IOException($"DoH access refused (HTTP {(int)response.StatusCode}). If newly paired, wait 60 seconds and retry. If this persists, check device enrollment and resolver access on the server. Reinstalling keeps the same pairing. DNS enable was not completed.");
        // A success code with a content type other than application/dns-message is also treated as
        // unavailable.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "application/dns-message")
            throw new IOException($"DoH unavailable (HTTP {(int)response.StatusCode}). Policy may still be publishing.");
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var result = new MemoryStream();
        var buffer = new byte[4096];
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        int n;
        while ((n = await stream.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // 65535 is the most a two-byte TCP length prefix can carry; with 65000 bytes read, a
            // further 4096-byte chunk gives 69096 and throws.
            if (result.Length + n > 65535) throw new IOException("Oversized DNS response.");
            result.Write(buffer, 0, n);
        }
        var answer = result.ToArray();
        // Any exception from validation reaches the caller instead of the answer.
        Wire.Validate(query, answer);
        return answer;
    }
    /// <summary>
    /// Sends two names sharing one nonce, first plain and then with the blocked- prefix, and passes
    /// each answer to Wire.Canary with that flag. Only the client timeout and the body deadline
    /// bound it.
    /// </summary>
    public async Task Preflight()
    {
        var nonce = Guid.NewGuid().ToString("N");
        foreach (var blocked in new[] { false, true })
        {
            var name = (blocked ? "blocked-" : "") + nonce + ".dns-check.filter.example";
            var q = Wire.Query(name);
            var answer = await Send(q, CancellationToken.None);
            Wire.Canary(q, answer, blocked);
        }
    }
    public void Dispose() => http.Dispose();
}

public sealed class DnsProxy : IDisposable
{
    readonly DohTransport transport;
    readonly ProxyHealth health = new();
    /// <summary>
    /// Shared by the UDP and TCP loops; each accepted unit of work holds one slot until its reply
    /// finishes.
    /// </summary>
    readonly SemaphoreSlim slots = new(64);
    readonly List<IDisposable> listeners = [];
    public DnsProxy() => transport = new(Store.Load(), health.Http);
    public async Task Run(CancellationToken ct)
    {
        var loops = new List<Task>();
        foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
        {
            // Each socket joins listeners before it is bound, so Dispose also closes a socket
            // whose bind failed.
            var udp = new UdpClient(address.AddressFamily);
            listeners.Add(udp);
            // DualMode off keeps the IPv6 sockets from also taking IPv4-mapped traffic, which the
            // IPv4 sockets already serve.
            if (address.AddressFamily == AddressFamily.InterNetworkV6) udp.Client.DualMode = false;
            udp.Client.ExclusiveAddressUse = true;
            udp.Client.Bind(new IPEndPoint(address, 53));
            var tcp = new TcpListener(address, 53);
            listeners.Add(tcp.Server);
            if (address.AddressFamily == AddressFamily.InterNetworkV6) tcp.Server.DualMode = false;
            tcp.Server.ExclusiveAddressUse = true;
            tcp.Start();
            loops.Add(UdpLoop(udp, ct));
            loops.Add(TcpLoop(tcp, ct));
        }
        // Returns or throws as soon as any one loop ends; a failure is recorded, health is
        // disposed and the exception is rethrown.
        try { await MonitorListeners(loops); }
        catch (Exception ex) { health.Error("listener", ex); health.Dispose(); throw; }
    }
    internal static async Task MonitorListeners(IEnumerable<Task> loops)
        => await await Task.WhenAny(loops);
    /// <summary>
    /// Retries the receive after a connection reset, calling reset each time, unless cancellation
    /// was requested.
    /// </summary>
    internal static async ValueTask<UdpReceiveResult> ReceiveQuery(UdpClient udp, CancellationToken ct, Action? reset = null)
    {
        while (true)
        {
            try { return await udp.ReceiveAsync(ct); }
            // Windows can report a prior sendto's ICMP error as UDP-socket
            // WSAECONNRESET. Keep resolving future DNS queries.
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset && !ct.IsCancellationRequested)
            { reset?.Invoke(); }
        }
    }
    /// <summary>
    /// Never throws: any upstream error is logged and turned into Wire.Failure(q), so the client
    /// still gets a reply.
    /// </summary>
    async Task<byte[]> Answer(byte[] q, CancellationToken ct)
    {
        try { var answer = await transport.Send(q, ct); health.Count("upstream_ok"); return answer; }
        catch (Exception ex) { health.Error("upstream", ex); return Wire.Failure(q); }
    }
    async Task UdpLoop(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var item = await ReceiveQuery(udp, ct, () => health.Count("udp_client_resets"));
            health.Count("udp_received");
            // Non-blocking: with all 64 slots busy the query is dropped unanswered and is counted
            // only as received.
            if (!slots.Wait(0)) continue;
            // Not awaited; Reply releases its slot in finally.
            _ = Reply();

            async Task Reply()
            {
                try
                {
                    var answer = await Answer(item.Buffer, ct);
                    // Replies over 512 bytes are cut back to the header and question.
                    if (answer.Length > 512)
                    {
                        // Preserve the complete question and answer its ID;
                        // clients reliably retry the same name over TCP.
                        answer = answer[..Wire.QuestionEnd(item.Buffer)];
                        // Byte 2 holds the TC flag; bytes 6 to 11 are the answer, authority and
                        // additional counts. A 700-byte answer whose question ends at byte 40 goes
                        // out as 40 bytes with TC set and all three counts zero.
                        answer[2] |= 0x02; Array.Clear(answer, 6, 6);
                    }
                    await udp.SendAsync(answer, item.RemoteEndPoint, ct);
                    health.Count("udp_replied");
                }
                catch (Exception ex) { health.Error("udp_reply", ex); }
                finally { slots.Release(); }
            }
        }
    }
    async Task TcpLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var client = await listener.AcceptTcpClientAsync(ct);
            health.Count("tcp_accepted");
            // With no free slot the connection is closed at once.
            if (!slots.Wait(0)) { client.Dispose(); continue; }
            _ = Serve();

            async Task Serve()
            {
                using (client)
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // One 15 s deadline covers reading, the upstream call and writing; each
                    // connection serves a single query and is then closed.
                    deadline.CancelAfter(TimeSpan.FromSeconds(15));
                    try
                    {
                        var stream = client.GetStream();
                        var header = new byte[2];
                        await stream.ReadExactlyAsync(header, deadline.Token);
                        // DNS over TCP prefixes each message with a two-byte big-endian length.
                        var query = new byte[BinaryPrimitives.ReadUInt16BigEndian(header)];
                        await stream.ReadExactlyAsync(query, deadline.Token);
                        var answer = await Answer(query, deadline.Token);
                        // Send caps upstream answers at 65535 bytes, so their length fits the
                        // prefix.
                        BinaryPrimitives.WriteUInt16BigEndian(header, (ushort)answer.Length);
                        await stream.WriteAsync(header, deadline.Token);
                        await stream.WriteAsync(answer, deadline.Token);
                        health.Count("tcp_replied");
                    }
                    catch (Exception ex) { health.Error("tcp_reply", ex); }
                    finally { slots.Release(); }
                }
            }
        }
    }
    public void Dispose()
    {
        foreach (var listener in listeners) listener.Dispose();
        transport.Dispose(); health.Dispose();
    }
}

/*
 * Builds one heartbeat observation by checking local configuration, the DNS listeners on both
 * loopback addresses, and name resolution, and posts it with the installation token. It also
 * fetches the desired policy revision. Observe receives its checks as delegates, which
 * CheckListeners and Lookup fit. Configuration supplies the policy whose probe host Observe
 * resolves, and a failed fetch just means no revision is reported.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace DorteRix.Kid;
/// <summary>
/// Property names are snake_case so that the serialized JSON carries them unchanged.
/// </summary>
public sealed record HeartbeatObservation(long sequence,DateTimeOffset observed_at,bool configured,bool verified,string dns_state,string controls_state,string connection_state,long? applied_policy_revision);

public sealed record PolicyConfiguration(string installation_id,long desired_policy_revision)
{
    public string? ProbeHost(string installation)
    {
        // Returns null when either id is not a GUID, the ids differ, or the revision is not
        // positive.
        if(!Guid.TryParse(installation,out var a) ||!Guid.TryParse(installation_id,out var b) ||a!=b||desired_policy_revision<=0)return null;
        // A fresh GUID makes every probe name unique. For revision 7 the name is "policy-v1.", the
        // installation id as 32 hex digits, ".7.", then 32 more hex digits and the check suffix.
        return $"policy-v1.{a:N}.{desired_policy_revision}.{Guid.NewGuid():N}.dns-check.dorterix.example";
    }
}

public static class Heartbeat
{
    public static readonly TimeSpan Interval=TimeSpan.FromMinutes(1);
    public static async Task<HeartbeatObservation> Observe(Provision provision,long sequence,PolicyConfiguration? policy,Func<CancellationToken,Task> inspect,Func<string,string?,CancellationToken,Task<bool>> lookup,Func<CancellationToken,Task> listeners,CancellationToken ct)
    {
        bool configured=false,verified=false;long? revision=null;
        // Configured becomes true only once the first inspect has returned. The listener check
        // runs only after that.
        try{await inspect(ct);configured=true;await listeners(ct);
            // A random name must resolve to the first expected address.
            var nonce=Guid.NewGuid().ToString("N");verified=await lookup(nonce+".dns-check.dorterix.example","192.0.2.80",ct);
            // With no expected address, Lookup succeeds only when the "blocked-" name is not
            // found.
            if(verified)verified=await lookup("blocked-"+nonce+".dns-check.dorterix.example",null,ct);
            // The revision is recorded only when every earlier check passed and the policy probe
            // resolves to the second address.
            var probe=policy?.ProbeHost(provision.installation_id);if(verified&&probe!=null&&await lookup(probe,"192.0.2.81",ct))revision=policy!.desired_policy_revision;
            // Inspect runs again after the DNS checks. Any failure in this block except caller
            // cancellation clears verified and revision but leaves configured as it was.
            await inspect(ct);
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
        catch{verified=false;revision=null;}
        // A final inspect that fails marks the PC as not configured as well.
        if(configured)try{await inspect(ct);}catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}catch{verified=configured=false;revision=null;}
        // The controls and connection states are fixed strings, and the revision is sent only when
        // verified.
        return new(sequence,DateTimeOffset.UtcNow,configured,verified,configured?"configured":"unknown","unsupported","unknown",verified?revision:null);
    }
    public static async Task<bool> Lookup(string host,string? expected,CancellationToken ct)
    {
        // Each lookup is capped at 8 seconds, linked to the caller's token.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(8));
        // With an expected address, the result is true when any returned address equals it. With
        // null, a name that resolves gives false.
        try{var addresses=await Dns.GetHostAddressesAsync(host,deadline.Token);return expected!=null&&addresses.Any(a=>a.Equals(IPAddress.Parse(expected)));}
        catch(SocketException e) when(e.SocketErrorCode==SocketError.HostNotFound&&expected==null){return true;}
    }
    /// <summary>
    /// Sends eight queries: each loopback address, over UDP and TCP, with a plain and a "blocked-"
    /// name, each with its own 5-second deadline. Any exception ends the loop and propagates.
    /// </summary>
    public static async Task CheckListeners(CancellationToken ct)
    {
        foreach(var address in new[]{IPAddress.Loopback,IPAddress.IPv6Loopback})foreach(var tcp in new[]{false,true})foreach(var blocked in new[]{false,true})
        {
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(5));
            var query=Wire.Query((blocked?"blocked-":"")+Guid.NewGuid().ToString("N")+".dns-check.dorterix.example");byte[] response;
            // DNS over TCP prefixes each message with a two-byte big-endian length. The response
            // length is read from the same kind of prefix.
            if(tcp){using var client=new TcpClient(address.AddressFamily);await client.ConnectAsync(address,53,deadline.Token);var stream=client.GetStream();var prefix=new byte[2];BinaryPrimitives.WriteUInt16BigEndian(prefix,(ushort)query.Length);
                await stream.WriteAsync(prefix,deadline.Token);await stream.WriteAsync(query,deadline.Token);await stream.ReadExactlyAsync(prefix,deadline.Token);response=new byte[BinaryPrimitives.ReadUInt16BigEndian(prefix)];await stream.ReadExactlyAsync(response,deadline.Token);}
            else{using var client=new UdpClient(address.AddressFamily);client.Connect(address,53);await client.SendAsync(query,deadline.Token);response=(await client.ReceiveAsync(deadline.Token)).Buffer;}
            Wire.Canary(query,response,blocked);
        }
    }
    public static async Task Report(HttpClient http,Provision provision,HeartbeatObservation observation,CancellationToken ct)
    {
        using var request=new HttpRequestMessage(HttpMethod.Post,"https://api.dorterix.example/v1/app-installations/report");
        request.Headers.TryAddWithoutValidation("Authorization","Installation "+provision.request_token);request.Content=JsonContent.Create(observation);
        // Any non-success status throws, so the caller learns the parent was not updated.
        using var response=await http.SendAsync(request,ct);if(!response.IsSuccessStatusCode)throw new InvalidOperationException($"Parent heartbeat update failed (HTTP {(int)response.StatusCode}).");
    }

    public static async Task<PolicyConfiguration?> Configuration(HttpClient http,Provision provision,CancellationToken ct)
    {
        using var request=new HttpRequestMessage(HttpMethod.Post,"https://api.dorterix.example/v1/app-installations/configuration");
        // The body is an empty JSON object. A non-success status yields null rather than an
        // exception, but network errors still throw.
        request.Headers.TryAddWithoutValidation("Authorization","Installation "+provision.request_token);request.Content=JsonContent.Create(new{});
        using var response=await http.SendAsync(request,ct);return response.IsSuccessStatusCode?await response.Content.ReadFromJsonAsync<PolicyConfiguration>(ct):null;
    }
}

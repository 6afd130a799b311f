/*
 * Turns service, DNS and heartbeat readings into a traffic-light dashboard, and builds and checks
 * raw DNS wire-format messages for filtering canary tests. DashboardStatus.Build grades five items
 * by whether each input is recent enough, then takes the worst item as the overall level.
 * Wire.Query makes a one-question A lookup, and QuestionEnd parses the header and question that
 * Failure, Validate and Canary all depend on. Canary runs Validate first, then demands NXDOMAIN
 * with no answers for a blocked name, or an A record with a fixed address for an allowed one.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using QRCoder;
namespace DorteRix.Kid;
public enum StatusLevel { Green, Yellow, Red }
public sealed record StatusItem(string Title, StatusLevel Level, string Summary, string Detail);
public sealed record StatusSnapshot(string installation_id,DateTimeOffset attempted_at,HeartbeatObservation observation,long? desired_policy_revision,string report_state);
public sealed record DashboardState(StatusLevel Level,string Title,string Detail,StatusItem[] Items);
public static class DashboardStatus
{
    /// <summary>
    /// Rejects future timestamps as well as stale ones: with a 15 s limit, 14 s ago passes, while
    /// 15 s ago and 1 s ahead both fail.
    /// </summary>
    public static bool Fresh(DateTimeOffset time,DateTimeOffset now,TimeSpan limit)=>time<=now&&now-time<limit;
    public static DashboardState Build(bool paired,bool?running,DateTimeOffset? serviceStarted,DateTimeOffset? serviceUpdated,bool? dnsConfigured,DateTimeOffset? dnsChecked,StatusSnapshot? snapshot,DateTimeOffset now)
    {
        // Before pairing, every item is Yellow with the same setup hint, so the overall level is
        // Yellow and never Red.
        if(!paired)
        {
            return new(StatusLevel.Yellow,"Finish setting up this PC","Pair with DorteRix Parent, then test and enable DNS.",new[]{"Service health","DNS configuration","Filtering","Policy version","Parent heartbeat"}.Select(title=>new StatusItem(title,StatusLevel.Yellow,"Setup needed","Open the Setup tab to get started.")).ToArray());
        }
        // A running service whose last update is 20 s old is not OK and shows Yellow; only running
        // == false gives Red.
        bool serviceOk=running.GetValueOrDefault()&&serviceUpdated.HasValue&&Fresh(serviceUpdated.Value,now,TimeSpan.FromSeconds(15));
        bool dnsOk=dnsChecked.HasValue&&Fresh(dnsChecked.Value,now,TimeSpan.FromSeconds(35));
        // An observation counts only if taken during the current service run (at or after
        // serviceStarted) and within three minutes, so results from an earlier run are ignored.
        bool observation=snapshot?.observation!=null&&serviceStarted.HasValue&&snapshot.observation.observed_at>=serviceStarted.Value&&Fresh(snapshot.observation.observed_at,now,TimeSpan.FromMinutes(3));
        bool filteringOk=serviceOk&&dnsOk&&dnsConfigured.GetValueOrDefault()&&observation;
        var o=snapshot?.observation;
        string checkedAgo=o==null?"Run Check now to get a fresh result.":$"Checked {o.observed_at.ToLocalTime():t}. Results describe these test lookups.";
        var service=new StatusItem("Service health",running==false?StatusLevel.Red:serviceOk?StatusLevel.Green:StatusLevel.Yellow,running==false?"Service stopped":serviceOk?"Running":"Waiting for service health",running==false?"Enable DNS in Setup. Windows recovery restarts unexpected service failures.":"Background checks continue with this window closed.");
        // Red when the service is stopped or a fresh check reports DNS unconfigured; a stale check
        // or unknown configuration stays Yellow.
        var dns=new StatusItem("DNS configuration",running==false||dnsOk&&dnsConfigured==false?StatusLevel.Red:!dnsOk||!dnsConfigured.GetValueOrDefault()?StatusLevel.Yellow:StatusLevel.Green,running==false?"DNS service unavailable":!dnsOk?"Checking configuration":dnsConfigured.GetValueOrDefault()?"Configured":"Needs attention",dnsOk&&dnsConfigured.GetValueOrDefault()?"Active physical adapters point to the local DorteRix service.":"Use Test and enable DNS in Setup; changed adapters may need DNS re-enabled.");
        // filteringOk implies o is non-null, so reading o.verified is safe; verified gives Green,
        // failed gives Red, otherwise the level follows a Red DNS item or falls back to Yellow.
        var filtering=new StatusItem("Filtering",filteringOk?o.verified?StatusLevel.Green:StatusLevel.Red:dns.Level==StatusLevel.Red?StatusLevel.Red:StatusLevel.Yellow,filteringOk?o.verified?"DNS checks passed":"DNS checks failed":"Protection unconfirmed",filteringOk?$"Allowed/blocked tests cover system DNS and IPv4/IPv6 UDP/TCP listeners. {checkedAgo}":$"Waiting for recent checks on this service run. {checkedAgo}");
        // Green only when a verified, fresh check applied exactly the revision the server asked
        // for; a null desired revision never matches.
        bool version=filteringOk&&o.verified&&o.applied_policy_revision.HasValue&&o.applied_policy_revision==snapshot.desired_policy_revision;
        var policy=new StatusItem("Policy version",version?StatusLevel.Green:StatusLevel.Yellow,version?$"Version {o.applied_policy_revision} verified":"Policy unconfirmed",snapshot?.desired_policy_revision is{}rev?$"Server requested version {rev}. Only an installation-bound DNS test confirms adoption.":"Waiting for the server’s policy version and a matching DNS test.");
        bool heartbeat=snapshot!=null&&Fresh(snapshot.attempted_at,now,TimeSpan.FromMinutes(3));
        // "sent" is Green, "sending" Yellow and any other report_state Red; freshness is judged on
        // attempted_at, independent of service health.
        var server=new StatusItem("Parent heartbeat",!heartbeat?StatusLevel.Yellow:snapshot.report_state=="sent"?StatusLevel.Green:snapshot.report_state=="sending"?StatusLevel.Yellow:StatusLevel.Red,!heartbeat?"Waiting for a recent update":snapshot.report_state=="sent"?"Server updated":snapshot.report_state=="sending"?"Sending update":"Update failed",snapshot!=null?$"Last attempt {snapshot.attempted_at.ToLocalTime():t}. "+(snapshot.report_state=="sent"?"The parent app received this check’s result.":"The parent app may show older information; reporting retries automatically."):"Checks run about once a minute while the DNS service runs.");
        var items=new[]{service,dns,filtering,policy,server};
        // The worst item decides: a single Red item makes the whole dashboard Red.
        var level=items.Any(item=>item.Level==StatusLevel.Red)?StatusLevel.Red:items.Any(item=>item.Level==StatusLevel.Yellow)?StatusLevel.Yellow:StatusLevel.Green;
        return new(level,level switch{StatusLevel.Red=>"This PC needs attention",StatusLevel.Green=>"Recent protection checks passed",_=>"Protection needs confirmation"},"Green: recent checks passed   •   Yellow: waiting or unconfirmed   •   Red: action needed",items);
    }
}
public static class Wire
{
    /// <summary>
    /// The header gets a random 16-bit ID, the recursion-desired flag (byte 2 = 1) and QDCOUNT 1;
    /// labels are written length-prefixed in ASCII, then the root byte, type A and class IN.
    /// </summary>
    public static byte[] Query(string name){using var m=new MemoryStream();var h=new byte[12];RandomNumberGenerator.Fill(h.AsSpan(0,2));h[2]=1;h[5]=1;
        m.Write(h);foreach(var p in name.Split('.')){m.WriteByte((byte)p.Length);m.Write(Encoding.ASCII.GetBytes(p));}m.Write(new byte[]{0,0,1,0,1});return m.ToArray();}
    /// <summary>
    /// Accepts only queries with QR and opcode bits zero and exactly one question, returning the
    /// offset past QTYPE and QCLASS: "a.b" gives 12+5+4 = 21. Any length byte above 63, including a
    /// compression pointer, is rejected.
    /// </summary>
    public static int QuestionEnd(byte[] q){if(q.Length<17||(q[2]&0xF8)!=0||q[4]!=0||q[5]!=1)throw new IOException("Unsupported DNS query.");int p=12;while(true){if(p>=q.Length)throw new IOException("Invalid DNS question.");int n=q[p++];if(n==0)break;if(n>63||p+n>=q.Length||p+n>267)throw new IOException("Invalid DNS label.");p+=n;}if(p+4>q.Length)throw new IOException("Missing DNS question type.");return p+4;}
    /// <summary>
    /// Keeps only header and question, sets QR while preserving the client's RD bit; 0x82 sets RA
    /// with RCODE 2 (SERVFAIL), and answer, authority and additional counts are zeroed while
    /// QDCOUNT stays 1.
    /// </summary>
    public static byte[] Failure(byte[] q){int e=QuestionEnd(q);var r=q[..e];r[2]=(byte)(128|(q[2]&1));r[3]=0x82;Array.Clear(r,6,6);return r;}
    /// <summary>
    /// The response must match the query's ID and question bytes exactly, have QR set and one
    /// question, and fit in 65535 bytes, otherwise IOException.
    /// </summary>
    public static void Validate(byte[] q,byte[] r){int e=QuestionEnd(q);if(r.Length<e||r.Length>65535||r[0]!=q[0]||r[1]!=q[1]||(r[2]&0x80)==0||r[4]!=0||r[5]!=1||!r.AsSpan(12,e-12).SequenceEqual(q.AsSpan(12,e-12)))throw new IOException("Invalid DoH response.");}
    /// <summary>
    /// Truncated replies fail; RCODE must be 3 (NXDOMAIN) for a blocked name or 0 for an allowed
    /// one. Answer parsing starts at the query's question end, which is valid because Validate
    /// proved both questions identical.
    /// </summary>
    public static void Canary(byte[] q,byte[] r,bool blocked){Validate(q,r);if((r[2]&2)!=0||(r[3]&0xF)!=(blocked?3:0))throw new IOException("Unexpected filtering canary result.");if(blocked){if(r[6]!=0||r[7]!=0)throw new IOException("Blocked canary has answers.");return;}int p=QuestionEnd(q),n=BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(6,2));
        // An answer name is labels ending in a zero byte, or ends at a two-byte compression
        // pointer whose target is bounds-checked but not followed.
        for(int i=0;i<n;i++){while(true){if(p>=r.Length)throw new IOException("Short DNS name.");int l=r[p++];if(l==0)break;if((l&0xC0)==0xC0){if(p>=r.Length||(((l&0x3F)<<8)|r[p])>=r.Length)throw new IOException("Invalid DNS pointer.");p++;break;}if(l>63||p+l>=r.Length)throw new IOException("Invalid DNS answer.");p+=l;}
            if(p+10>r.Length)throw new IOException("Short DNS answer.");var t=BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(p,2));var c=BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(p+2,2));var data=BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(p+8,2));p+=10;if(p+data>r.Length)throw new IOException("Short DNS record.");if(t==1&&c==1&&data==4&&r.AsSpan(p,4).SequenceEqual(new byte[]{192,0,2,80}))return;p+=data;
        }throw new IOException("Allowed canary address missing.");}
}

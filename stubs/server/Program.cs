// Stand-in for the DorteRix servers, which cannot be had here: the API (api.dorterix.com, api.dorterix.example),
// the filtering DNS-over-HTTPS resolver (dns.filter.example) and, under /parent/, what the parent's phone app asks of them.
// HTTPS on 127.0.0.1:443 with a certificate from a CA that it makes; the CA goes to <folder>/ca.pem once it listens. State in memory.
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

// Serves the pairing, enrollment, status, policy and resolver routes from in-memory lists, each
// guarded by the one gate lock. A pairing session is made by the kid, then bound or revoked
// through /parent/, and polled until it returns the provision (202 while pending, 410 once revoked
// or expired). An enrollment code yields one installation, and repeating it with the same retry
// value returns the same provision. Status, report and configuration calls find their installation
// by the "Installation <token>" header, and the resolver route by the token in its path.
var folder = args.Length > 0 ? args[0] : ".";
var now = DateTimeOffset.UtcNow;
using var caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=DorteRix stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=api.dorterix.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (var name in new[] { "api.dorterix.com", "api.dorterix.example", "dns.filter.example" }) names.AddDnsName(name);
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
using var signed = request.Create(ca, now.AddDays(-1), now.AddDays(30), RandomNumberGenerator.GetBytes(16));
var leaf = X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(leaf)));
var app = builder.Build();
app.Lifetime.ApplicationStarted.Register(() =>
{
    File.WriteAllText(Path.Combine(folder, "ca.tmp"), ca.ExportCertificatePem());
    File.Move(Path.Combine(folder, "ca.tmp"), Path.Combine(folder, "ca.pem"));
});

var gate = new object();
var sessions = new List<Session>();
var codes = new Dictionary<string, Code>();
var installations = new List<Installation>();
Installation? Caller(HttpRequest r) => installations.FirstOrDefault(i => r.Headers.Authorization.ToString() == "Installation " + i.Token);
static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
Installation Install() { var i = new Installation(Guid.NewGuid().ToString(), Token(), Token()); installations.Add(i); return i; }

app.MapPost("/v1/app-installations/pairing", (Dictionary<string, JsonElement> body) =>
{
    if (!body.TryGetValue("pairing_secret", out var secret) || secret.GetString() is not { Length: > 0 } s) return Results.BadRequest();
    var session = new Session(Guid.NewGuid().ToString(), s, "dorterix-parent://pair/" + Token(), RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), DateTimeOffset.UtcNow.AddMinutes(10));
    lock (gate) sessions.Add(session);
    return Results.Json(new { session_id = session.Id, pairing_uri = session.Link, confirmation_code = session.Match, expires_at = session.Expires });
});
app.MapPost("/v1/app-installations/poll", (Dictionary<string, JsonElement> body) =>
{
    lock (gate)
    {
        var session = sessions.FirstOrDefault(s => body.TryGetValue("session_id", out var id) && id.GetString() == s.Id);
        if (session == null) return Results.NotFound();
        if (!body.TryGetValue("pairing_secret", out var secret) || secret.GetString() != session.Secret) return Results.StatusCode(403);
        if (session.Bound != null) return Results.Json(session.Bound.Provision);
        return session.Revoked || session.Expires < DateTimeOffset.UtcNow ? Results.StatusCode(410) : Results.StatusCode(202);
    }
});
app.MapPost("/v1/device-enrollment", (Dictionary<string, JsonElement> body) =>
{
    lock (gate)
    {
        if (!body.TryGetValue("code", out var c) || !codes.TryGetValue(c.GetString() ?? "", out var code)) return Results.NotFound();
        var retry = body.TryGetValue("retry", out var r) ? r.GetString() : null;
        if (code.Used != null) return code.Retry == retry ? Results.Json(code.Used.Provision) : Results.StatusCode(410);
        if (code.Expires < DateTimeOffset.UtcNow) return Results.StatusCode(410);
        code.Retry = retry; code.Used = Install();
        return Results.Json(code.Used.Provision);
    }
});
app.MapPost("/v1/device-enrollment/status", (HttpRequest r, JsonElement body) =>
{
    lock (gate) { if (Caller(r) is not { } i) return Results.StatusCode(401); i.Status = body; return Results.Json(new { }); }
});
app.MapPost("/v1/app-installations/report", (HttpRequest r, JsonElement body) =>
{
    lock (gate) { if (Caller(r) is not { } i) return Results.StatusCode(401); i.Report = body; i.Reports++; return Results.Json(new { }); }
});
app.MapPost("/v1/app-installations/configuration", (HttpRequest r) =>
{
    lock (gate) return Caller(r) is { } i ? Results.Json(new { installation_id = i.Id, desired_policy_revision = i.Revision }) : Results.StatusCode(401);
});
app.MapPost("/dns-query/{token}", async (string token, HttpRequest r) =>
{
    Installation? i;
    lock (gate) i = installations.FirstOrDefault(x => x.ResolverToken == token);
    if (i == null) return Results.StatusCode(403);
    using var body = new MemoryStream();
    await r.Body.CopyToAsync(body);
    var answer = Resolve(body.ToArray(), i);
    return answer == null ? Results.BadRequest() : Results.Bytes(answer, "application/dns-message");
});

// The parent's side.
app.MapPost("/parent/bind", (Dictionary<string, string> body) =>
{
    lock (gate)
    {
        var session = sessions.FirstOrDefault(s => s.Link == body.GetValueOrDefault("link"));
        if (session == null) return Results.NotFound();
        if (session.Revoked || session.Expires < DateTimeOffset.UtcNow) return Results.StatusCode(410);
        if (session.Match != body.GetValueOrDefault("code")) return Results.StatusCode(403);
        session.Bound ??= Install();
        return Results.Json(new { installation_id = session.Bound.Id });
    }
});
app.MapPost("/parent/revoke", (Dictionary<string, string> body) =>
{
    lock (gate) { var session = sessions.FirstOrDefault(s => s.Link == body.GetValueOrDefault("link")); if (session == null) return Results.NotFound(); session.Revoked = true; return Results.Json(new { }); }
});
app.MapPost("/parent/code", (Dictionary<string, int> body) =>
{
    const string alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    var code = new string(Enumerable.Range(0, 12).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
    lock (gate) codes[code] = new Code(DateTimeOffset.UtcNow.AddSeconds(body.GetValueOrDefault("seconds", 600)));
    return Results.Json(new { code });
});
app.MapPost("/parent/policy", (Dictionary<string, JsonElement> body) =>
{
    lock (gate)
    {
        var i = installations.FirstOrDefault(x => x.Id == body.GetValueOrDefault("installation_id").ToString());
        if (i == null) return Results.NotFound();
        i.Revision = body["revision"].GetInt64();
        return Results.Json(new { i.Id, i.Revision });
    }
});
app.MapGet("/parent/installations/{id}", (string id) =>
{
    lock (gate) return installations.FirstOrDefault(x => x.Id == id) is { } i ? Results.Json(new { installation_id = i.Id, desired_policy_revision = i.Revision, status = i.Status, report = i.Report, reports = i.Reports }) : Results.NotFound();
});
app.Run();

// The filtering resolver: canaries under the two check zones; every other name is NXDOMAIN.
static byte[]? Resolve(byte[] q, Installation installation)
{
    if (q.Length < 17 || q[4] != 0 || q[5] != 1) return null;
    var labels = new List<string>();
    var p = 12;
    for (; p < q.Length && q[p] != 0; p += q[p] + 1) if (q[p] > 63 || p + 1 + q[p] > q.Length) return null; else labels.Add(Encoding.ASCII.GetString(q, p + 1, q[p]).ToLowerInvariant());
    if (p + 5 > q.Length) return null;
    var end = p + 5;
    var type = BinaryPrimitives.ReadUInt16BigEndian(q.AsSpan(p + 1));
    var name = string.Join(".", labels);
    byte[]? address = null;
    if (labels.Count > 3 && (name.EndsWith(".dns-check.filter.example") || name.EndsWith(".dns-check.dorterix.example")) && !labels[0].StartsWith("blocked-"))
        address = labels[0] != "policy-v1" ? [192, 0, 2, 80]
            : labels.Count == 7 && labels[1] == Guid.Parse(installation.Id).ToString("N") && installation.Revision > 0 && labels[2] == installation.Revision.ToString() ? [192, 0, 2, 81] : null;
    var answer = address != null && type == 1;
    var r = new List<byte>(q[..end]);
    r[2] = (byte)(0x80 | (q[2] & 0x01)); r[3] = (byte)(0x80 | (address == null ? 3 : 0));
    r[6] = 0; r[7] = (byte)(answer ? 1 : 0); r[8] = r[9] = r[10] = r[11] = 0;
    if (answer) r.AddRange([0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, .. address!]);
    return [.. r];
}

sealed class Session(string id, string secret, string link, string match, DateTimeOffset expires)
{
    public string Id => id; public string Secret => secret; public string Link => link; public string Match => match; public DateTimeOffset Expires => expires;
    public bool Revoked; public Installation? Bound;
}
sealed class Code(DateTimeOffset expires) { public DateTimeOffset Expires => expires; public string? Retry; public Installation? Used; }
sealed class Installation(string id, string token, string resolverToken)
{
    public string Id => id; public string Token => token; public string ResolverToken => resolverToken;
    public long Revision; public JsonElement? Status, Report; public int Reports;
    public object Provision => new { resolver_url = "https://dns.filter.example/dns-query/" + resolverToken, request_token = token, installation_id = id };
}

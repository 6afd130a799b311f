/*
 * Provision holds the pairing data. Resolver returns the resolver URI only if all three fields
 * pass strict checks: an https URL on one fixed host and default port, with no user info, query or
 * fragment, and a /dns-query/ path ending in 43 URL-safe characters. The request token must also
 * have that form, and the installation id must parse as a GUID. Any mismatch throws.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DorteRix.Kid;

public sealed record Provision(string resolver_url, string request_token, string installation_id)
{
    public Uri Resolver()
    {
        if (!Uri.TryCreate(resolver_url, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || uri.Host != "dns.filter.example" || !uri.IsDefaultPort ||
            uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" ||
            !System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath, "^/dns-query/[A-Za-z0-9_-]{43}$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(request_token, "^[A-Za-z0-9_-]{43}$") ||
            !Guid.TryParse(installation_id, out _))
            throw new InvalidOperationException("The server returned an unsupported device configuration.");
        return uri;
    }
}

public sealed class SavedState
{
    public string[] ApiBootstrap { get; set; } = [];
    public string[] Bootstrap { get; set; } = [];
    public PendingPairing? NativePairing { get; set; }
    public string? PendingCode { get; set; }
    public string? Retry { get; set; }
    public Provision? Provision { get; set; }
}

/*
 * Runs the two-step pairing exchange with the server. Start posts the pending secret and app
 * details and returns a validated session. Poll asks whether that session has been approved, and
 * it needs the session stored on the pending pairing by an earlier Start. Both use Check, which
 * turns 410 into PairingExpiredException and any other non-200 status into
 * InvalidOperationException.
 */
namespace DorteRix.Kid;

using System.Net.Http.Json;

public static class NativePairing
{
    public static async Task<PairingSession> Start(HttpClient http, PendingPairing pending, CancellationToken cancel)
    {
        // The protections object advertises DNS only; filtering and secure browsers are sent as
        // false.
        using var response = await http.PostAsJsonAsync("https://api.dorterix.com/v1/app-installations/pairing", new
        {
            pairing_secret = pending.Secret,
            platform = "windows",
            app_version = pending.AppVersion,
            protections = new { dns = true, filtering = false, secure_browsers = false }
        }, cancel);
        Check(response);
        // A JSON null body deserializes to null, so it is reported as an empty response instead of
        // returning null.
        var session = await response.Content.ReadFromJsonAsync<PairingSession>(cancellationToken: cancel)
                      ?? throw new InvalidOperationException("Empty pairing response.");
        session.Validate();
        return session;
    }

    public static async Task<Provision?> Poll(HttpClient http, PendingPairing pending, CancellationToken cancel)
    {
        var session = pending.Session ?? throw new InvalidOperationException("Create a pairing QR code first.");
        session.Validate();
        using var response = await http.PostAsJsonAsync("https://api.dorterix.com/v1/app-installations/poll", new
        {
            session_id = session.session_id,
            pairing_secret = pending.Secret
        }, cancel);
        // 202 means the QR/link is still valid; only 410 proves it expired.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted) return null;
        Check(response);
        var provision = await response.Content.ReadFromJsonAsync<Provision>(cancellationToken: cancel)
                        ?? throw new InvalidOperationException("Empty enrollment response.");
        // Resolver's result is discarded, so any exception it throws for this provision surfaces
        // here, before the caller saves it.
        provision.Resolver();
        return provision;
    }

    private static void Check(HttpResponseMessage response)
    {
        // Gone is checked before the generic case so that expiry keeps its own exception type,
        // which the setup form uses to discard the pending pairing.
        if (response.StatusCode == System.Net.HttpStatusCode.Gone) throw new PairingExpiredException();
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            throw new InvalidOperationException($"Pairing unavailable (HTTP {(int)response.StatusCode}). Retry to keep the same QR code.");
        }
    }
}

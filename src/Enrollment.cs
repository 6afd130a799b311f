/*
 * Turns a typed pairing code or pairing link into a normalized code, exchanges it with the
 * enrollment service for a provision, and later reports setup status using the provision's request
 * token. Pair stores a pending code with a random retry token before sending, so resending the
 * same code after a failed connection reuses that token. Both are cleared once the provision is
 * saved. Report works only after a successful Pair, because it reads the token from the stored
 * provision.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorteRix.Kid;

public static class Enrollment
{
    public static string ParseCode(string text)
    {
        text=text.Trim();
        if(text.StartsWith("dorterix-kid://",StringComparison.OrdinalIgnoreCase))
        {
            // A link is accepted only with host "pair" and nothing beyond the path, so the code is
            // taken from the path alone.
            if(!Uri.TryCreate(text,UriKind.Absolute,out var uri)||uri.Host!="pair"||uri.Query!=""||uri.Fragment!=""||uri.UserInfo!=""||!uri.IsDefaultPort)throw new InvalidOperationException("Use a Kid pairing code or dorterix-kid://pair/ link.");
            text=uri.AbsolutePath.TrimStart('/');
        }
        // A 43-character value is left as is because base64url tokens are case-sensitive and may
        // contain dashes. Only other lengths lose dashes and spaces and are upper-cased.
        if(text.Length!=43)text=text.Replace("-","").Replace(" ","").ToUpperInvariant();
        if(!Regex.IsMatch(text,"^(?:[23456789ABCDEFGHJKLMNPQRSTUVWXYZ]{12}|[A-Za-z0-9_-]{43})$"))throw new InvalidOperationException("Enter the 12-character code from the parent account.");
        return text;
    }
    /// <summary>
    /// Redirects are not followed and the system proxy is bypassed. Each call builds a fresh client
    /// that the caller must dispose.
    /// </summary>
    public static HttpClient Client()=>new(new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false}){Timeout=TimeSpan.FromSeconds(12)};
    public static async Task Pair(string text)
    {
        var code=ParseCode(text); var state=Store.Load();
        if(state.Provision!=null)throw new InvalidOperationException("Remove DNS and forget the previous pairing first.");
        // A new retry token is made only for a different code, and it is saved before the request,
        // so retrying the same code sends the same token.
        if(state.PendingCode!=code){state.PendingCode=code;state.Retry=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_');Store.Save(state);}
        using var http=Client();
        using var response=await http.PostAsJsonAsync("https://api.dorterix.example/v1/device-enrollment",new{code,retry=state.Retry});
        if(response.StatusCode==HttpStatusCode.Gone)throw new InvalidOperationException("Code expired or already used. Generate a new code in the parent account.");
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException($"Pairing failed (HTTP {(int)response.StatusCode}). Retry the same code if the connection failed.");
        var provision=await response.Content.ReadFromJsonAsync<Provision>()??throw new InvalidOperationException("Empty enrollment response.");
        // If Resolver throws, nothing is saved and the pending code and retry token stay for
        // another attempt.
        provision.Resolver();
        state.Provision=provision; state.PendingCode=state.Retry=null; Store.Save(state);
    }
    public static async Task Report(bool configured,bool verified)
    {
        var p=Store.Load().Provision??throw new InvalidOperationException("Pair this PC first.");
        using var http=Client();
        using var request=new HttpRequestMessage(HttpMethod.Post,"https://api.dorterix.example/v1/device-enrollment/status");
        request.Headers.TryAddWithoutValidation("Authorization","Installation "+p.request_token);
        request.Content=JsonContent.Create(new
        {
            configured,verified
        });
        using var response=await http.SendAsync(request);
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException($"Parent status update failed (HTTP {(int)response.StatusCode}).");
    }
}

/*
 * Data types for a QR-based pairing flow: a server session that is validated before use, an
 * exception for an expired or revoked pairing, and a pending pairing that carries a random secret.
 */
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using QRCoder;

namespace DorteRix.Kid;
public sealed record PairingSession(string session_id,string pairing_uri,string confirmation_code,DateTimeOffset expires_at)
{
    public void Validate()
    {
        // Requires a GUID session id, a pairing URI ending in a 43-character base64url token, a
        // six-digit confirmation code and a non-default expiry.
        if(!Guid.TryParse(session_id,out _)||pairing_uri==null||!Regex.IsMatch(pairing_uri,@"\Adorterix-parent://pair/[A-Za-z0-9_-]{43}\z")||confirmation_code==null||!Regex.IsMatch(confirmation_code,@"\A[0-9]{6}\z")||expires_at==default)throw new InvalidOperationException("The server returned an unsupported pairing code.");
    }
}
public sealed class PairingExpiredException:InvalidOperationException{public PairingExpiredException():base("Pairing expired or was revoked. Ask your parent, then create a new QR code."){}}
/// <summary>
/// The secret is 32 random bytes in unpadded base64url, which is 43 characters.
/// </summary>
public sealed class PendingPairing{public PairingSession? Session{get;set;}public string Secret{get;set;}=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_');public string AppVersion{get;set;}="windows-prototype-qr-1";}

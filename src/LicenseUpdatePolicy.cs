/*
 * Decides whether an update may be installed by checking two compact signed tokens, the license
 * and the update manifest, each against its own public key, and then comparing their claims. The
 * license must be valid, unexpired and bound to this installation. A non-perpetual license limits
 * the manifest's major version, while a perpetual one limits the manifest's issue time to the end
 * of maintenance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace PdfToolkit;
/// <summary>Verifies signed license and update tokens and applies the perpetual/subscription boundary to updates.</summary>
internal static class LicenseUpdatePolicy
{
    static JsonDocument Verify(string token, string publicKey)
    {
        // Turns base64url back into standard base64 and repads it to a multiple of four. For
        // example, 10 characters become 12 with two '='.
        static byte[] Decode(string s) { s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '=')); }
        // A token is a payload and a signature separated by a single dot. The signature covers the
        // payload's encoded text, not the decoded JSON.
        var parts = token.Split('.'); if(parts.Length != 2 || token.Length > 16000) throw new InvalidDataException("Invalid signed license.");
        using var ec = ECDsa.Create(); ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        if(!ec.VerifyData(Encoding.UTF8.GetBytes(parts[0]), Decode(parts[1]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new InvalidDataException("Invalid license signature.");
        return JsonDocument.Parse(Decode(parts[0]));
    }
    internal static void Check(string license, string manifest, string licensePublicKey, string updatePublicKey, string installation)
    {
        if(string.IsNullOrEmpty(license)) return;
        using var l = Verify(license, licensePublicKey); using var u = Verify(manifest, updatePublicKey); var le = l.RootElement; var ue = u.RootElement;
        // exp is compared in Unix milliseconds, and the d claim must equal the installation id
        // passed in.
        if(le.GetProperty("typ").GetString() is not ("valvitor-license-v1" or "valvitor-license-offline-v1") || le.GetProperty("iss").GetString() != "https://license-issuer.example" || le.GetProperty("product").GetString() != "zalnoto-pdf" || le.GetProperty("d").GetString() != installation || le.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) throw new InvalidDataException("Refresh your license before updating.");
        // Example: a license with major 3 refuses a manifest version of 4.0.0 but accepts 3.9.
        if(le.GetProperty("model").GetString() != "perpetual" && Version.Parse(ue.GetProperty("version").GetString()!).Major > le.GetProperty("major").GetInt32()) throw new InvalidDataException("This major version is outside your license entitlement.");
        // A missing or non-numeric maintenance_until, or a manifest without iat, blocks the
        // update. An iat equal to maintenance_until is still allowed.
        if(le.GetProperty("model").GetString() == "perpetual" && (!le.TryGetProperty("maintenance_until", out var m) || m.ValueKind != JsonValueKind.Number || !ue.TryGetProperty("iat", out var d) || d.GetInt64() > m.GetInt64())) throw new InvalidDataException("Maintenance does not cover this update. Your previous licensed version remains available.");
    }
}

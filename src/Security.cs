/*
 * Verifies signed license tokens and decides which features the verified claims unlock.
 * NativeLicense reads a token from a protected file. Current checks it against the embedded public
 * key, the installation id and the time from LicenseClock, and returns null on any failure or when
 * the clock requires an online check. Allowed looks up a feature's required edition index in
 * Tiers, checks eligibility, and applies any signed features claim through Capability. Status and
 * AuthorizeCommand build on these to report license state and to gate commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace PdfToolkit;
static class NativeEntitlement
{
    /// <summary>
    /// Turns base64url into standard base64 and restores the padding. For example, 6 characters are
    /// padded to 8.
    /// </summary>
    internal static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(((s.Length + 3) / 4) * 4, '='));
    }
    internal static JsonElement Verify(
        string token,
        string keyText,
        string installation,
        long now)
    {
        // A token has the form payload.signature. The signature covers the UTF-8 bytes of the
        // encoded payload text, not the decoded JSON.
        var parts = token.Split('.');
        if (parts.Length != 2 || token.Length > 16000) throw new InvalidDataException("Invalid license token.");
        using var ecdsa = ECDsa.Create();
        // keyText is standard base64 of a SubjectPublicKeyInfo structure.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(keyText), out _);
        // The signature is expected as fixed-width r and s concatenated, not as DER.
        if (!ecdsa.VerifyData(
            Encoding.UTF8.GetBytes(parts[0]),
            Decode(parts[1]),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidDataException("Invalid license signature.");
        // The claims are parsed only after the signature has verified.
        using var json = JsonDocument.Parse(Decode(parts[0]));
        var c = json.RootElement;
        var typ = c.GetProperty("typ").GetString();
        var iat = c.GetProperty("iat").GetInt64();
        var exp = c.GetProperty("exp").GetInt64();
        // iat may be at most 300000 ms (five minutes) ahead of now. A token may live 7 days, or
        // 365 days for the offline type, so an online token with exp eight days after iat is
        // rejected. A missing required claim throws KeyNotFoundException from GetProperty rather
        // than InvalidDataException.
        if (typ is not ("valvitor-license-v1" or "valvitor-license-offline-v1") ||
            c.GetProperty("iss").GetString() != "https://license-issuer.example" ||
            c.GetProperty("product").GetString() != "zalnoto-pdf" ||
            c.GetProperty("d").GetString() != installation ||
            iat < 1577836800000 || iat > now + 300000 || exp <= now || exp <= iat ||
            (exp - iat) > (typ == "valvitor-license-offline-v1" ? 365L : 7L) * 86400000 ||
            c.GetProperty("ed").GetString() is not ("pro" or "business" or "enterprise") ||
            c.GetProperty("major").GetInt32() < 1)
            throw new InvalidDataException("License is expired or does not belong to this installation.");
        // Each of these claims must be present and must not be blank.
        foreach (var required in new[] { "sub", "lid", "aid" })
            if (string.IsNullOrWhiteSpace(c.GetProperty(required).GetString()))
                throw new InvalidDataException("Incomplete license.");
        // Optional claims must have been issued by the server with these exact
        // types; a missing or null claim denotes a full license, while a
        // malformed one must never be granted.
        if (c.TryGetProperty("trial", out var trialClaim) && trialClaim.ValueKind != JsonValueKind.False &&
            (trialClaim.ValueKind != JsonValueKind.True ||
             typ != "valvitor-license-v1" ||
             c.GetProperty("model").GetString() != "subscription" ||
             c.GetProperty("ed").GetString() is not ("pro" or "business") ||
             c.GetProperty("max_devices").GetInt32() != 1 ||
             !c.TryGetProperty("license_expires_at", out var trialExpiry) ||
             !trialExpiry.TryGetInt64(out var trialExpiryMs) || exp > trialExpiryMs))
            throw new InvalidDataException("Invalid trial license.");
        // For a subscription with a non-null license_expires_at, the token's exp may not exceed
        // that expiry. An expiry that is not an integer is rejected.
        if (c.TryGetProperty("model", out var modelClaim) &&
            modelClaim.GetString() == "subscription" &&
            c.TryGetProperty("license_expires_at", out var expiryClaim) &&
            expiryClaim.ValueKind != JsonValueKind.Null &&
            (!expiryClaim.TryGetInt64(out var expiry) || exp > expiry))
            throw new InvalidDataException("License verification period exceeds the subscription.");
        // An empty array passes here, but Allowed then denies every feature whose tier is above 0.
        if (c.TryGetProperty("features", out var features) &&
            features.ValueKind != JsonValueKind.Null &&
            (features.ValueKind != JsonValueKind.Array ||
             features.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String)))
            throw new InvalidDataException("Invalid license features.");
        // Cloned so the returned element stays usable after the JsonDocument is disposed.
        return c.Clone();
    }
    // Each capability belongs to a product family (PDF / Automation /
    // Enterprise), so purchasing one family's license cannot activate a
    // feature of another family. Editions of the same family are ordered:
    // a higher edition includes the feature of a lower one.
    internal static readonly string[] Editions = ["lite", "pro", "business", "enterprise"];
    /// <summary>
    /// Maps a feature id to the family a features claim must list. Any id not named here falls to
    /// "pdf.edit", so "merge" needs "pdf.edit".
    /// </summary>
    internal static string Capability(string id) => id switch
    {
        "restapi" => "enterprise",
        "batchpdf" or "batch" or "watchfolder" or "mailmerge" or "batchprotect" =>
            "automation",
        "signdocument" or "esign" or "certsign" or "formcreate" or "verify" =>
            "pdf.forms",
        "ocrpage" or "ocrapply" or "scantable" or "ocrall" or "scan" or "ocr" or "deskew" =>
            "pdf.ocr",
        "word2pdf" or "ppt2pdf" or "excel2pdf" or "html2pdf" or
            "p2word" or "p2excel" or "p2ppt" or "p2md" => "pdf.convert",
        _ => "pdf.edit"
    };
    /// <summary>
    /// Each value is an index into Editions: 1 needs pro, 2 business, 3 enterprise. A value of 0,
    /// or an id not listed here, is allowed without a license.
    /// </summary>
    internal static readonly Dictionary<string, int> Tiers = new(StringComparer.Ordinal)
    {
        ["reverse"] = 1, ["image"] = 1, ["numbering"] = 1, ["bates"] = 1, ["pagelabels"] = 1,
        ["compress"] = 1, ["insertblank"] = 1, ["insertpdf"] = 1, ["deletepage"] = 1,
        ["extract"] = 1, ["reorder"] = 1, ["duplicatepage"] = 1, ["swappages"] = 1,
        ["crossmerge"] = 1, ["splitpage"] = 1,
        ["highlightarea"] = 1, ["freehighlight"] = 1, ["underline"] = 1, ["strikeout"] = 1, ["note"] = 1,
        ["line-tool"] = 1, ["oval-tool"] = 1, ["comment-distance"] = 1,
        ["comment-perimeter"] = 1, ["comment-area"] = 1,
        ["engineering-measure"] = 2, ["engineering-revision"] = 2,
        ["engineering-drawing"] = 2, ["engineering-issues"] = 2,
        ["engineering-project"] = 2,
        ["edittext"] = 1, ["editobjects-all"] = 1,
        ["editobjects-text"] = 1, ["editobjects-images"] = 1, ["editobjects-shapes"] = 1,
        ["ocrpage"] = 1, ["ocrall"] = 1, ["ocrapply"] = 1, ["organize"] = 1,
        ["merge"] = 1, ["split"] = 1, ["ocr"] = 1, ["edit"] = 1, ["watermark"] = 1,
        ["batch"] = 2,
        ["scan"] = 1, ["repair"] = 1,
        ["p2word"] = 1, ["p2excel"] = 1, ["p2ppt"] = 1,
        ["word2pdf"] = 1, ["ppt2pdf"] = 1, ["excel2pdf"] = 1, ["html2pdf"] = 1, ["p2md"] = 1,
        ["protect"] = 1, ["unlock"] = 1, ["compare"] = 2,
        ["forms"] = 0, ["formcreate"] = 2, ["esign"] = 2, ["watchfolder"] = 2,
        ["verify"] = 2,
        ["mailmerge"] = 2,
        ["preflight"] = 1, ["privacy"] = 2,
        ["deskew"] = 1, ["images"] = 1, ["sidebyside"] = 1, ["headerfooter"] = 1,
        ["toc"] = 1, ["batchprotect"] = 2, ["profiles"] = 1, ["certsign"] = 2,
        ["scantable"] = 1, ["review"] = 2, ["findall"] = 1, ["annotsummary"] = 1,
        ["docnumber"] = 1, ["finalize"] = 1, ["templates"] = 1, ["tender"] = 2,
        ["activity"] = 1,
        ["restapi"] = 3
        ,
        ["signdocument"] = 2,
        ["batchpdf"] = 2
    };
    /// <summary>
    /// A perpetual license is eligible only if maintenance_until is an integer no earlier than
    /// releasedAt. Any other model needs major ≥ 1, which Verify already requires.
    /// </summary>
    internal static bool Eligible(JsonElement c, long releasedAt)
    {
        if (c.TryGetProperty("model", out var m) && m.GetString() == "perpetual")
        {
            return c.TryGetProperty("maintenance_until", out var mc) &&
                   mc.TryGetInt64(out var until) && until >= releasedAt;
        }
        return c.GetProperty("major").GetInt32() >= 1;
    }
    internal static bool Allowed(JsonElement? claims, string id, long releasedAt)
    {
        // For example, "compare" needs 2: a business edition (index 2) passes and pro (index 1)
        // fails. An unknown edition gives index -1 and fails.
        if (!Tiers.TryGetValue(id, out var needed) || needed == 0) return true;
        if (!(claims is { } c && Eligible(c, releasedAt)) ||
            Array.IndexOf(Editions, c.GetProperty("ed").GetString()) < needed)
            return false;
        // A signed feature claim restricts functions within the edition without
        // changing the verifier or requiring a new token format.
        return !c.TryGetProperty("features", out var features) ||
               features.ValueKind == JsonValueKind.Null ||
               features.EnumerateArray().Any(x => x.GetString() == Capability(id));
    }
}
static class NativeLicense
{
    internal const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEooeDJw+ChCsKu4wPMvVM/gHcl+48PM+aparuM00QGF+9aAgi/ULGQxepKy9hN4quFN2up5jzzkOGUZwvPb0m9Q==";
    static string PathName => Path.Combine(LicenseDevice.DirectoryPath, "entitlement.bin");
    /// <summary>
    /// A missing or unreadable file yields an empty string, which Verify rejects because it does
    /// not split into two parts.
    /// </summary>
    internal static string Token()
    {
        try { return File.Exists(PathName) ? Encoding.UTF8.GetString(ProtectedFile.Read(PathName)) : ""; }
        catch { return ""; }
    }
    internal static void Store(string token)
    {
        // Uses the same 16000-character limit as Verify.
        if (token.Length > 16000) throw new InvalidDataException("Invalid license size.");
        ProtectedFile.Write(PathName, Encoding.UTF8.GetBytes(token));
    }
    internal static JsonElement? Current()
    {
        try
        {
            // Round-trips the clock observation through JSON so its requiresOnline and now fields
            // can be read by name.
            var z = JsonSerializer.Serialize(LicenseClock.Observe());
            using var d = JsonDocument.Parse(z);
            var c = d.RootElement;
            // When the clock requires an online check, the stored token is not used at all.
            if (c.GetProperty("requiresOnline").GetBoolean()) return null;
            var token = Token();
            var key = PublicKey;
            var installation = LicenseDevice.InstallationId();
            return NativeEntitlement.Verify(token, key, installation,
                c.GetProperty("now").GetInt64());
        }
        catch { return null; }
    }
    internal static object Status(string? legacyToken = null)
    {
        // Preserve an activation received under the previous file format.
        if (!File.Exists(PathName) && !string.IsNullOrEmpty(legacyToken))
        {
            using var z = JsonDocument.Parse(
                JsonSerializer.Serialize(LicenseClock.Observe()));
            // A legacy token is stored only when no online check is required and it verifies for
            // this installation.
            if (!z.RootElement.GetProperty("requiresOnline").GetBoolean())
            try
            {
                NativeEntitlement.Verify(legacyToken,
                    PublicKey,
                    LicenseDevice.InstallationId(),
                    z.RootElement.GetProperty("now").GetInt64());
                Store(legacyToken);
            }
            catch { /* The legacy value is not trusted unless signed by the server. */ }
        }
        // Current reads the file again, so a legacy token stored just above is counted.
        var claims = Current();
        // Without verified claims, or when the claims are not eligible for the release, the
        // edition reported is "lite".
        var edition = claims is { } c &&
                      NativeEntitlement.Eligible(c, 1796391784309L)
            ? c.GetProperty("ed").GetString()!
            : "lite";
        // Lists every Tiers id the claims allow, including tier-0 ids such as "forms", which are
        // always allowed.
        var features = NativeEntitlement.Tiers.Keys
            .Where(id => NativeEntitlement.Allowed(claims, id, 1796391784309L))
            .ToArray();
        return new { claims, edition, features, token = Token() };
    }
    internal static void Require(string id)
    {
        // Any failure to load or verify the license gives null claims, which denies every tiered
        // feature.
        if (!NativeEntitlement.Allowed(Current(), id, 1796391784309L))
            throw new UnauthorizedAccessException(
                "Your current license does not include this feature. Open License Key to review or refresh activation.");
    }

    /// <summary>Commands that expose licensable functionality must enforce
    /// the license in the native process.</summary>
    internal static void AuthorizeCommand(string command)
    {
        // Maps file, hashing, packaging and device-listing commands to the engineering-project
        // feature. Commands not listed here map to null and are not checked.
        var id = command switch
        {
            "fs.pickFolder" or "fs.list" or "fs.readFile" or "fs.writeFile" or
                "hash.sha256" or "project.package" or "print.devices"
                => "engineering-project",
            "print.batch" => "engineering-drawing",
            "watch-start" or "watch-save" => "watchfolder",
            "api-start" => "restapi",
            _ => null
        };
        if (id is not null) Require(id);
    }
}

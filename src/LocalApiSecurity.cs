/*
 * Holds the stateless checks used by the local HTTP service. They decide which links may be opened
 * outside the app, which page counts as the app itself, and whether a request may proceed.
 * Requests are checked against a random bearer token created here.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace PdfToolkit;
/// <summary>Pure request policy for the local service.</summary>
public static class LocalApiSecurity
{
    public static bool IsExternalLink(string value)
    {
        // A percent-encoded CR or LF anywhere in the normalized URI rejects the link, whatever its
        // scheme.
        if(!Uri.TryCreate(value, UriKind.Absolute, out var uri) || Regex.IsMatch(uri.AbsoluteUri, "%0[ad]", RegexOptions.IgnoreCase)) return false;
        if(uri.Scheme == Uri.UriSchemeMailto) return Regex.IsMatch(uri.AbsoluteUri, @"^mailto:[^@\s?]+@[^@\s?]+\.[^@\s?]+(?:\?.*)?$", RegexOptions.IgnoreCase);
        return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.UserInfo.Length == 0;
    }
    /// <summary>
    /// Produces 32 random bytes as 64 uppercase hex characters. Authorize compares tokens
    /// case-sensitively.
    /// </summary>
    public static string CreateToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public static bool IsAppPage(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "app.pdftoolkit" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.AbsolutePath == "/index.html";
    /// <summary>Accepts only loopback requests with the expected host and origin and requires the bearer token.</summary>
    public static int Authorize(System.Net.IPAddress? address, string? host, string? origin, string? authorization, string? token)
    {
        // Returns an HTTP status: 403 when the caller is not loopback, or when the Host header is
        // not localhost:8477, ignoring case.
        if(address is null || !System.Net.IPAddress.IsLoopback(address) || !string.Equals(host, "localhost:8477", StringComparison.OrdinalIgnoreCase)) return 403;
        // A request without an Origin header passes this step, but an Origin that is present must
        // match exactly.
        if(origin is not null && origin != "https://app.pdftoolkit") return 403;
        // "Bearer " is seven characters long. Once the lengths match here, the ASCII byte arrays
        // given to the constant-time compare are also equal in length.
        if(string.IsNullOrEmpty(token) || authorization is null || authorization.Length != token.Length + 7 || !authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return 401;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(authorization[7..]), Encoding.ASCII.GetBytes(token)) ? 200 : 401;
    }
}

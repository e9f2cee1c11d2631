/*
 * Keeps one signing identity per installation (an id plus a P-256 private key) and an optional
 * session string in protected files under DirectoryPath, and signs server challenges with that
 * key. Every entry point takes Gate before touching the files. ReadIdentity depends on that lock
 * because it creates and saves the identity on first use. ReconnectUnreadableIdentity replaces the
 * whole folder when the stored identity can no longer be decrypted or parsed, and the saved
 * session goes with the old folder.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
namespace PdfToolkit;
internal static class LicenseDevice
{
    /// <summary>
    /// Guards every read, creation and replacement of the identity and session files. Monitor locks
    /// are reentrant, so ReconnectUnreadableIdentity can call PublicIdentity while it already holds
    /// this lock.
    /// </summary>
    static readonly object Gate = new();
    internal static string DirectoryPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvitorPDF", "Identity");
    static string FilePath(string name) => Path.Combine(DirectoryPath, name);
    static void Save(string name, byte[] value) { Directory.CreateDirectory(DirectoryPath); var target = FilePath(name); ProtectedFile.Write(target, value); }
    sealed record Identity(string Id, string PrivateKey);
    /// <summary>
    /// Called only with Gate held. A missing device.bin yields a fresh id and key, which are saved
    /// before returning. A file that is present but undecryptable, malformed or incomplete throws
    /// instead of being overwritten.
    /// </summary>
    static Identity ReadIdentity()
    {
        if(File.Exists(FilePath("device.bin")))
        {
            var saved = JsonSerializer.Deserialize<Identity>(ProtectedFile.Read(FilePath("device.bin")));
            if(saved is null || string.IsNullOrWhiteSpace(saved.Id) || string.IsNullOrWhiteSpace(saved.PrivateKey)) throw new InvalidDataException("Saved sign-in data is incomplete.");
            return saved;
        }
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var created = new Identity(Guid.NewGuid().ToString("N"), Convert.ToBase64String(ec.ExportPkcs8PrivateKey()));
        Save("device.bin", JsonSerializer.SerializeToUtf8Bytes(created));
        return created;
    }
    internal static object PublicIdentity()
    {
        lock(Gate)
        {
            var identity = ReadIdentity();
            using var ec = ECDsa.Create();
            ec.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.PrivateKey), out _);
            // The public key is derived from the stored private key on each call and returned as
            // SPKI PEM, and the private key itself is not returned.
            return new { id = identity.Id, publicKey = ec.ExportSubjectPublicKeyInfoPem(), name = Environment.MachineName, platform = "Windows " + Environment.OSVersion.Version + " / " + RuntimeInformation.OSArchitecture };
        }
    }
    internal static string InstallationId() { lock(Gate) return ReadIdentity().Id; }
    internal static object ReconnectUnreadableIdentity()
    {
        lock(Gate)
        {
            // Only decoding and format failures lead to replacement. A readable identity is
            // returned unchanged, and other exceptions, such as I/O errors, propagate.
            try { return PublicIdentity(); } catch(Exception ex) when(ex is CryptographicException or JsonException or FormatException or InvalidDataException) {}
            var existing = Path.GetFullPath(DirectoryPath);
            var parent = Path.GetDirectoryName(existing)!;
            var created = Path.Combine(parent, "Identity-new-" + Guid.NewGuid().ToString("N"));
            var backup = Path.Combine(parent, "Identity-recovery-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            if(Directory.Exists(existing) && (File.GetAttributes(existing) & FileAttributes.ReparsePoint) != 0) throw new IOException("The identity folder cannot be reconnected from a link.");
            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Identity(Guid.NewGuid().ToString("N"), Convert.ToBase64String(ec.ExportPkcs8PrivateKey())));
            // The new identity is written into a sibling folder and read back byte for byte before
            // anything at the existing path is touched.
            ProtectedFile.Write(Path.Combine(created, "device.bin"), bytes);
            if(!ProtectedFile.Read(Path.Combine(created, "device.bin")).SequenceEqual(bytes)) throw new CryptographicException("New sign-in storage could not be verified.");
            bool movedOld = false;
            // The old folder, session included, is renamed to a timestamped backup, and the new
            // folder then takes its path. If the second move fails after the first succeeded, the
            // backup is moved back so DirectoryPath does not go missing.
            try { if(Directory.Exists(existing)) { Directory.Move(existing, backup); movedOld = true; } Directory.Move(created, existing); }
            catch { if(movedOld && !Directory.Exists(existing)) Directory.Move(backup, existing); throw; }
            LicenseClock.ResetAfterReconnect();
            return PublicIdentity();
        }
    }
    internal static string Sign(string message)
    {
        // A matching challenge is at most 161 characters: the 17-character prefix,
        // "login-exchange", two 64-digit hex values and the separators. The length test therefore
        // only bounds what the regex has to scan.
        if(message.Length > 250 || !Regex.IsMatch(message, @"\Aaprivo-device-v1\|(activate|sync|login-exchange|login-refresh|signout)\|[a-f0-9]{64}\|[a-f0-9]{64}\z")) throw new InvalidDataException("Invalid device challenge.");
        lock(Gate)
        {
            var identity = ReadIdentity();
            using var ec = ECDsa.Create();
            ec.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.PrivateKey), out _);
            LicenseClock.RememberChallenge(message);
            // For the P-256 keys created here, the fixed-field form is 64 raw bytes. That is 88
            // base64 characters, which become 86 once the trailing "==" is trimmed, before the
            // URL-safe character swap.
            return Convert.ToBase64String(ec.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
    internal static string? ReadSession()
    {
        lock(Gate)
        {
            var path = FilePath("session.bin");
            if(!File.Exists(path)) return null;
            try { return Encoding.UTF8.GetString(ProtectedFile.Read(path)); }
            catch(CryptographicException) { var backup = path + ".unreadable"; if(!File.Exists(backup)) File.Copy(path, backup); return null; }
        }
    }
    internal static void StoreSession(string? session)
    {
        lock(Gate)
        {
            // A null or empty value clears the stored session, and a session longer than 5000
            // characters is rejected before anything is written.
            if(string.IsNullOrEmpty(session)) { if(File.Exists(FilePath("session.bin"))) File.Delete(FilePath("session.bin")); return; }
            if(session.Length > 5000) throw new InvalidDataException("Invalid session size.");
            Save("session.bin", Encoding.UTF8.GetBytes(session));
        }
    }
}

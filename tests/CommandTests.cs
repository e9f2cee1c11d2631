/*
 * Tests for the desktop shell's commands: chunked PDF exports and their destinations, signature
 * checking, clipboard formats, cloud folder settings, preferences, managed update policy, crash
 * report retries, default reader detection, atomic writes, browser runtime checks and the local
 * API's request and link rules. Each test calls one static helper or one small object directly and
 * checks its return values, its exceptions and the files it leaves behind. File-based tests work
 * only inside a per-test temporary directory. The signature test builds a minimal signed PDF by
 * hand, so its byte offsets must stay consistent with the text it writes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using PdfToolkit;
using Xunit;

namespace TelroTro.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temporary directory, and
/// Dispose deletes it recursively along with anything the code under test wrote.
/// </summary>
public sealed class CommandTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("telrotro-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ExportWritesChunksUnderAUniqueSafeName()
    {
        using var exports = new ExportTransfer(folder);
        // A file named report.pdf already exists, so Finish has to choose "report (1).pdf" rather
        // than overwrite it.
        File.WriteAllText(Path.Combine(folder, "report.pdf"), "old");
        var ticket = exports.Begin("report.pdf", 5);
        // The chunks at offsets 0 and 3 cover exactly the declared 5 bytes (3 + 2), which is what
        // lets Finish succeed.
        exports.Append(ticket, 0, [1, 2, 3]);
        exports.Append(ticket, 3, [4, 5]);
        var saved = exports.Finish(ticket);
        Assert.Equal(Path.Combine(folder, "report (1).pdf"), saved);
        Assert.Equal([1, 2, 3, 4, 5], File.ReadAllBytes(saved));

        // CON is a reserved Windows device name, so the export is expected to be saved under an
        // "Export-" prefix instead.
        var device = exports.Begin("CON.pdf", 1);
        exports.Append(device, 0, [1]);
        Assert.Equal(Path.Combine(folder, "Export-CON.pdf"), exports.Finish(device));
    }

    [Fact]
    public void ExportRefusesBadTypesChunksAndChangedDestinations()
    {
        using var exports = new ExportTransfer(folder);
        // An executable extension is refused at Begin, before any bytes arrive.
        Assert.Throws<InvalidDataException>(() => exports.Begin("tool.exe", 1));

        var ticket = exports.Begin("a.pdf", 4);
        // Offset 1 on an empty transfer leaves a gap, and five bytes would overrun the declared
        // four. The two-byte append that succeeds afterwards shows that a refused chunk leaves the
        // ticket usable.
        Assert.Throws<InvalidDataException>(() => exports.Append(ticket, 1, [1]));
        Assert.Throws<InvalidDataException>(() => exports.Append(ticket, 0, [1, 2, 3, 4, 5]));
        exports.Append(ticket, 0, [1, 2]);
        // Only 2 of the 4 declared bytes have arrived, so Finish refuses; Cancel then drops the
        // ticket.
        Assert.Throws<InvalidDataException>(() => exports.Finish(ticket));
        exports.Cancel(ticket);

        var chosen = Path.Combine(folder, "chosen.pdf");
        File.WriteAllText(chosen, "old");
        // The third argument names an existing file to replace. Rewriting that file after Begin
        // makes Finish throw IOException instead of overwriting the changed content.
        var replace = exports.Begin("chosen.pdf", 1, chosen);
        exports.Append(replace, 0, [1]);
        File.WriteAllText(chosen, "changed by someone else");
        Assert.Throws<IOException>(() => exports.Finish(replace));

        // The refused, cancelled and failed transfers must leave no file with the .partial
        // extension behind.
        Assert.Empty(Directory.GetFiles(folder, "*.partial"));
    }

    [Fact]
    public void SaveDestinationMustKeepItsTypeAndFile()
    {
        var destinations = new ExportDestination();
        var path = Path.Combine(folder, "copy.pdf");
        // A reservation made for .pdf cannot be taken for .docx.
        Assert.Throws<IOException>(() => destinations.Take(destinations.Reserve(path, ".pdf"), ".docx"));
        var token = destinations.Reserve(path, ".pdf");
        File.WriteAllText(path, "created meanwhile");
        // The file appeared between Reserve and Take, so Take refuses. The next line reserves
        // again while the file exists and succeeds, so the check compares against what Reserve
        // saw.
        Assert.Throws<IOException>(() => destinations.Take(token, ".pdf"));
        Assert.Equal(path, destinations.Take(destinations.Reserve(path, ".pdf"), ".pdf"));
    }

    [Fact]
    public void SignatureIntegrityFollowsTheSignedBytes()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest("CN=Test Signer", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        const int hexLength = 8192;
        const string tail = " >>\nendobj\n%%EOF\n";
        // Each ByteRange number has a fixed ten-digit field, so formatting the real offsets at 125
        // leaves the header's length, and therefore start, unchanged.
        var head = "%PDF-1.7\n1 0 obj\n<< /Type /Sig /ByteRange [0 {0:D10} {1:D10} {2:D10}] /Contents ";
        var start = string.Format(head, 0, 0, 0).Length;
        // The second range begins after the hex digits and the two angle brackets, and the third
        // range is the tail's length, so the ranges cover every byte except the Contents string.
        var end = start + hexLength + 2;
        head = string.Format(head, start, end, tail.Length);
        byte[] Document(string hex) => Encoding.ASCII.GetBytes(head + "<" + hex + ">" + tail);
        // The signed bytes are the header up to the '<' followed by the tail, which is exactly
        // what the ByteRange selects.
        var payload = Document(new string('0', hexLength)).Take(start).Concat(Encoding.ASCII.GetBytes(tail)).ToArray();
        // The signature is detached, so the verifier has to rebuild the signed content from the
        // ByteRange.
        var cms = new SignedCms(new ContentInfo(payload), true);
        cms.ComputeSignature(new CmsSigner(certificate));
        // The CMS hex is padded with zeros to the full 8192 reserved digits, so every offset
        // computed above stays valid.
        var pdf = Document(Convert.ToHexString(cms.Encode()).PadRight(hexLength, '0'));

        var result = JsonSerializer.SerializeToElement(Assert.Single(PdfSignatureVerifier.Verify(pdf)));
        Assert.True(result.GetProperty("integrity").GetBoolean());
        Assert.Equal("CN=Test Signer", result.GetProperty("subject").GetString());
        // pdf[^3] is the "O" of "%%EOF", inside the third signed range, so integrity must turn
        // false.
        pdf[^3] = (byte)'X';
        var tampered = JsonSerializer.SerializeToElement(Assert.Single(PdfSignatureVerifier.Verify(pdf)));
        Assert.False(tampered.GetProperty("integrity").GetBoolean());
    }

    [Fact]
    public void ClipboardFormatsPointAtTheFragmentAndEscapeRtf()
    {
        var html = ClipboardText.HtmlFormat("<b>Café</b>");
        var bytes = Encoding.UTF8.GetBytes(html);
        // Offset parses the number after "Name:" on that header line.
        int Offset(string name) => int.Parse(html.Split("\r\n").Single(line => line.StartsWith(name + ":"))[(name.Length + 1)..]);
        // The offsets count UTF-8 bytes: é takes two bytes, so slicing the byte array, not the
        // string, must yield exactly the fragment.
        Assert.Equal("<b>Café</b>", Encoding.UTF8.GetString(bytes[Offset("StartFragment")..Offset("EndFragment")]));
        Assert.StartsWith("<html>", Encoding.UTF8.GetString(bytes[Offset("StartHTML")..]));
        // EndHTML must equal the total byte length of the whole clipboard text.
        Assert.Equal(bytes.Length, Offset("EndHTML"));
        Assert.Contains(@"a\{b\}\\c \u233?", ClipboardText.RtfFormat(@"a{b}\c é"));
    }

    [Fact]
    public void CloudFoldersAreSetReadAndResolved()
    {
        var cloud = new CloudFolders(folder);
        var synced = Directory.CreateDirectory(Path.Combine(folder, "Dropbox")).FullName;
        cloud.Set("dropbox", synced);
        Assert.Equal(synced, cloud.Read()["dropbox"]);
        // A new instance over the same folder resolves the value, so Set persists it to disk.
        Assert.Equal(synced, new CloudFolders(folder).Resolve("dropbox"));
        // An unknown provider name, a directory that does not exist, and resolving a provider that
        // was never set each fail with their own exception type.
        Assert.Throws<ArgumentException>(() => cloud.Set("ftp", synced));
        Assert.Throws<DirectoryNotFoundException>(() => cloud.Set("google", Path.Combine(folder, "missing")));
        Assert.Throws<IOException>(() => cloud.Resolve("google"));
        // Setting null removes the provider's entry.
        cloud.Set("dropbox", null);
        Assert.False(cloud.Read().ContainsKey("dropbox"));
        Assert.True(CloudFolders.Contains(synced, Path.Combine(synced, "a", "b.pdf")));
        // Containment is checked per path segment, so a sibling directory whose name merely starts
        // with the same text is not inside.
        Assert.False(CloudFolders.Contains(synced, synced + "-other/b.pdf"));
    }

    [Fact]
    public void PreferencesRoundTripAndFallBackToDefaults()
    {
        new DesktopPreferences(false, true, true).Save(folder);
        // The preferences compare by value, so a save followed by a read must give back an equal
        // instance.
        Assert.Equal(new DesktopPreferences(false, true, true), DesktopPreferences.Read(folder));
        // Unparseable JSON in desktop-preferences.json makes Read return the default preferences
        // instead of throwing.
        File.WriteAllText(Path.Combine(folder, "desktop-preferences.json"), "{ broken");
        Assert.Equal(new DesktopPreferences(), DesktopPreferences.Read(folder));
    }

    [Fact]
    public void ManagedPolicyComesOnlyFromAnEnterpriseLicence()
    {
        var values = new Dictionary<string, int> { ["UpdateMode"] = 2, ["UpdateIntervalHours"] = 2, ["UpdateDeferDays"] = 30, ["AllowCrashReports"] = 0 };
        // Keys missing from the dictionary read as null.
        int? Value(string key) => values.TryGetValue(key, out var n) ? n : null;
        var enterprise = ManagedDesktopPolicy.FromValues(true, false, Value);
        // An interval of 2 hours comes back as 24, while the deferral passes through and
        // AllowCrashReports 0 becomes false.
        Assert.Equal((2, 24, 30, false), (enterprise.UpdateMode, enterprise.IntervalHours, enterprise.DeferDays, enterprise.AllowCrashReports));
        // Update mode 2 downloads automatically even when both preference flags are false.
        Assert.True(enterprise.DownloadAutomatically(new DesktopPreferences(false, false)));
        var standard = ManagedDesktopPolicy.FromValues(false, false, Value);
        // Without an enterprise licence the values are ignored: the mode is -1 and the deferral is
        // 0.
        Assert.Equal((-1, 0), (standard.UpdateMode, standard.DeferDays));
        // A licence check that throws CryptographicException counts as not enterprise, and
        // ExternalUpdates becomes true.
        var failed = ManagedDesktopPolicy.FromSources(true, () => throw new CryptographicException(), Value);
        Assert.Equal((false, -1), (failed.Enterprise, failed.UpdateMode));
        Assert.True(failed.ExternalUpdates);
    }

    [Fact]
    public void CrashReportsAreDiscardedOnlyAfterFinalAnswers()
    {
        // 202 and 400 are final, so the report is dropped; 408, 429 and 503 keep it for a later
        // retry.
        Assert.True(CrashReports.DiscardAfterResponse(HttpStatusCode.Accepted));
        Assert.True(CrashReports.DiscardAfterResponse(HttpStatusCode.BadRequest));
        Assert.False(CrashReports.DiscardAfterResponse(HttpStatusCode.RequestTimeout));
        Assert.False(CrashReports.DiscardAfterResponse(HttpStatusCode.TooManyRequests));
        Assert.False(CrashReports.DiscardAfterResponse(HttpStatusCode.ServiceUnavailable));
    }

    [Fact]
    public void DefaultReaderComparesFullExecutablePaths()
    {
        var exe = Path.Combine(folder, "TelroTro.exe");
        // The "." segment is normalised away before comparing. A relative path or null gives null,
        // not false, so "unknown" stays distinct from "different".
        Assert.True(DefaultPdfReader.MatchesExecutable(Path.Combine(folder, ".", "TelroTro.exe"), exe));
        Assert.False(DefaultPdfReader.MatchesExecutable(Path.Combine(folder, "Other.exe"), exe));
        Assert.Null(DefaultPdfReader.MatchesExecutable("TelroTro.exe", exe));
        Assert.Null(DefaultPdfReader.MatchesExecutable(null, exe));
    }

    [Fact]
    public void AtomicWriteKeepsTheOldFileWhenCommitFails()
    {
        var path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, "old");
        // The commit callback throws, and the exception must propagate with the old content intact
        // and no temporary file left beside it.
        Assert.Throws<InvalidOperationException>(() => AtomicFile.Write(path, [1, 2], () => throw new InvalidOperationException()));
        Assert.Equal("old", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void BrowserRefusesARuntimeOverride()
    {
        // Environment variables apply to the whole process, so the finally block clears the
        // variable to keep it from reaching other tests.
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", folder);
        try
        {
            Assert.Throws<InvalidOperationException>(BrowserRuntime.CheckOverrides);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", null);
        }
    }

    [Fact]
    public void LocalApiAndLinksFollowTheirRules()
    {
        const string token = "secret-token";
        // A Host other than localhost is refused with 403 even when the token is correct.
        Assert.Equal(403, LocalApiSecurity.Authorize(IPAddress.Loopback, "example.com", null, "Bearer " + token, token));
        // A foreign Origin with the correct token also gets 403, so the origin check does not
        // depend on the token.
        Assert.Equal(403, LocalApiSecurity.Authorize(IPAddress.Loopback, "localhost:8477", "https://evil.example", "Bearer " + token, token));
        // With no Origin but a wrong bearer token the answer is 401.
        Assert.Equal(401, LocalApiSecurity.Authorize(IPAddress.Loopback, "localhost:8477", null, "Bearer wrong-token", token));
        // The app's own page origin plus the right token gets 200.
        Assert.Equal(200, LocalApiSecurity.Authorize(IPAddress.Loopback, "localhost:8477", "https://app.pdftoolkit", "Bearer " + token, token));

        // Plain https and mailto links open externally.
        Assert.True(LocalApiSecurity.IsExternalLink("https://telrotro.com"));
        Assert.True(LocalApiSecurity.IsExternalLink("mailto:help@telrotro.com"));
        // A link with user info, a file-scheme link, and a path carrying an encoded line break are
        // all refused.
        Assert.False(LocalApiSecurity.IsExternalLink("https://user@telrotro.com"));
        Assert.False(LocalApiSecurity.IsExternalLink("file:///etc/passwd"));
        Assert.False(LocalApiSecurity.IsExternalLink("https://telrotro.com/%0d%0aSet-Cookie"));
    }
}

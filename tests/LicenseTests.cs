/*
 * Tests for licence checking: signed entitlement tokens, update eligibility, feature gating by
 * edition, the tamper-resistant licence clock, device signing limits, managed update windows and
 * installer startup. Tokens are built locally as base64url JSON claims signed with a P-256 key in
 * fixed-field format, and each verifier is given the matching public key. The constructor points
 * the static device directory and clock hooks at test values, so the tests depend on that shared
 * static state being reset per instance. Claims starts from a valid baseline, and each test
 * overrides only the claims it is probing.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PdfToolkit;
using Xunit;

namespace TelroTro.Tests;

public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// The 32-character installation ID that goes into the "d" claim; Verify is given a different
    /// value to check that binding.
    /// </summary>
    private const string Installation = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Static, so every token and every check in the run uses the same instant.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string folder = Directory.CreateTempSubdirectory("telrotro-licence-").FullName;

    /// <summary>
    /// Device storage moves to the temporary folder, and the clock's mark hooks become a null read
    /// and a discarded write. These members are static, so each test instance sets them again.
    /// </summary>
    public LicenseTests()
    {
        LicenseDevice.DirectoryPath = folder;
        LicenseClock.ReadMark = () => null;
        LicenseClock.WriteMark = _ => { };
    }

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(folder, true);
    }

    private string PublicKey(ECDsa signer) => Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo());

    private static Dictionary<string, object> Claims(params (string Name, object Value)[] changes)
    {
        // The baseline is valid for one day: exp is 86,400,000 ms ahead and iat is one second
        // back, with major version 1.
        var claims = new Dictionary<string, object>
        {
            ["typ"] = "valvitor-license-v1", ["iss"] = "https://license-issuer.example", ["product"] = "zalnoto-pdf",
            ["d"] = Installation, ["iat"] = Now - 1000, ["exp"] = Now + 86400000, ["ed"] = "pro", ["major"] = 1,
            ["sub"] = "user", ["lid"] = "licence", ["aid"] = "activation"
        };
        // Each change adds a claim or replaces the baseline value with the same name.
        foreach (var (name, value) in changes) claims[name] = value;
        return claims;
    }

    private static string Token(ECDsa signer, object claims)
    {
        // The signature covers the UTF-8 bytes of the base64url body text, not the raw JSON.
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        // The fixed-field format gives r followed by s, 64 bytes for P-256, instead of DER.
        var signature = signer.SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return body + "." + Base64Url.EncodeToString(signature);
    }

    private string Token(params (string Name, object Value)[] changes) => Token(key, Claims(changes));

    [Fact]
    public void EntitlementAcceptsOnlyAWellFormedTokenForThisInstallation()
    {
        // Verify returns the claims as JSON, so the edition can be read back.
        Assert.Equal("pro", NativeEntitlement.Verify(Token(), PublicKey(key), Installation, Now).GetProperty("ed").GetString());
        // Three changes are each refused on their own: a different installation, a check two days
        // later when the token expired after one, and a token signed by another key.
        Assert.Throws<InvalidDataException>(() => NativeEntitlement.Verify(Token(), PublicKey(key), "another", Now));
        Assert.Throws<InvalidDataException>(() => NativeEntitlement.Verify(Token(), PublicKey(key), Installation, Now + 2 * 86400000L));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Throws<InvalidDataException>(() => NativeEntitlement.Verify(Token(other, Claims()), PublicKey(key), Installation, Now));
        // A trial token with these subscription claims is refused, and so is a features claim
        // holding numbers rather than strings.
        var trial = Token(("trial", true), ("model", "subscription"), ("max_devices", 3), ("license_expires_at", Now + 86400000));
        Assert.Throws<InvalidDataException>(() => NativeEntitlement.Verify(trial, PublicKey(key), Installation, Now));
        Assert.Throws<InvalidDataException>(() => NativeEntitlement.Verify(Token(("features", new[] { 1, 2 })), PublicKey(key), Installation, Now));
    }

    [Fact]
    public void UpdatePolicyAndEntitlementAgreeOnTheSameLicence()
    {
        using var updates = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The manifest is signed with a separate update key and carries only a version and an
        // issue time.
        var manifest = Token(updates, new { version = "1.4.0", iat = Now });
        var licence = Token(("model", "subscription"));
        // The same subscription licence passes both the update check and Verify.
        LicenseUpdatePolicy.Check(licence, manifest, PublicKey(key), PublicKey(updates), Installation);
        NativeEntitlement.Verify(licence, PublicKey(key), Installation, Now);

        var nextMajor = Token(updates, new { version = "2.0.0", iat = Now });
        // Version 2.0.0 is refused for a licence whose major claim is 1.
        Assert.Throws<InvalidDataException>(() => LicenseUpdatePolicy.Check(licence, nextMajor, PublicKey(key), PublicKey(updates), Installation));
        var perpetual = Token(("model", "perpetual"), ("maintenance_until", Now - 86400000));
        // A perpetual licence whose maintenance ended a day ago is refused even for 1.4.0.
        Assert.Throws<InvalidDataException>(() => LicenseUpdatePolicy.Check(perpetual, manifest, PublicKey(key), PublicKey(updates), Installation));
    }

    [Fact]
    public void FeaturesFollowEditionClaimsAndMaintenance()
    {
        JsonElement Element(params (string Name, object Value)[] changes) => JsonSerializer.SerializeToElement(Claims(changes));
        // With no entitlement, forms is allowed but merge is not.
        Assert.True(NativeEntitlement.Allowed(null, "forms", Now));
        Assert.False(NativeEntitlement.Allowed(null, "merge", Now));
        Assert.True(NativeEntitlement.Allowed(Element(), "merge", Now));
        // The baseline pro edition allows merge but not verify.
        Assert.False(NativeEntitlement.Allowed(Element(), "verify", Now));

        // The features list grants pdf.edit, which covers merge but not verify.
        var editOnly = Element(("ed", "business"), ("features", new[] { "pdf.edit" }));
        Assert.True(NativeEntitlement.Allowed(editOnly, "merge", Now));
        Assert.False(NativeEntitlement.Allowed(editOnly, "verify", Now));

        Assert.False(NativeEntitlement.Allowed(Element(("model", "perpetual"), ("maintenance_until", Now - 1)), "merge", Now));
        // maintenance_until equal to Now still allows the feature, and one millisecond earlier
        // does not, so the boundary is inclusive.
        Assert.True(NativeEntitlement.Allowed(Element(("model", "perpetual"), ("maintenance_until", Now)), "merge", Now));

        // Each command maps to the capability it requires, for example merge to pdf.edit.
        Assert.Equal("enterprise", NativeEntitlement.Capability("restapi"));
        Assert.Equal("pdf.forms", NativeEntitlement.Capability("verify"));
        Assert.Equal("pdf.convert", NativeEntitlement.Capability("word2pdf"));
        Assert.Equal("pdf.edit", NativeEntitlement.Capability("merge"));
    }

    [Fact]
    public void WithoutAStoredLicenceTheEditionIsLite()
    {
        // The temporary device folder holds no licence, so the edition reads as lite. api-start is
        // refused while open is still permitted.
        var status = JsonSerializer.SerializeToElement(NativeLicense.Status());
        Assert.Equal("lite", status.GetProperty("edition").GetString());
        Assert.Throws<UnauthorizedAccessException>(() => NativeLicense.AuthorizeCommand("api-start"));
        NativeLicense.AuthorizeCommand("open");
    }

    [Fact]
    public void LicenceClockTrustsTheLaterTimeAndFlagsAClockSetBack()
    {
        // The state holds the last trusted time, the wall clock and the tick count when it was
        // taken, and the highest wall time seen.
        var state = new LicenseClock.State(TrustedAt: 1_000_000, WallAt: 5_000_000, MaxWall: 5_000_000, TickAt: 100);
        // Wall time advanced 60,000 and ticks 10,000, so the trusted time is 1,000,000 + 60,000.
        // In the next case ticks advanced 90,000 against wall 10,000, giving 1,090,000, so the
        // larger advance wins.
        Assert.Equal((1_060_000L, false), LicenseClock.Evaluate(state, 5_060_000, 100 + 10_000));
        Assert.Equal((1_090_000L, false), LicenseClock.Evaluate(state, 5_010_000, 100 + 90_000));
        // The wall clock stands 400,000 behind the highest value seen, so Exceeded is set.
        Assert.True(LicenseClock.Evaluate(state, 5_000_000 - 400_000, 200).Exceeded);
    }

    [Fact]
    public void OnlineLicenceNeedsARememberedChallenge()
    {
        // The proof claim is 64 characters long.
        var token = Token(("proof", new string('a', 64)));
        // No challenge has been remembered for this proof, so the token is refused with this exact
        // message.
        var error = Assert.Throws<InvalidDataException>(() => LicenseClock.Accept(token, PublicKey(key), Installation));
        Assert.Equal("A fresh online license check is required.", error.Message);
        // A signing payload whose third field is too short is refused, and so is a session of
        // 5,001 characters.
        Assert.Throws<InvalidDataException>(() => LicenseDevice.Sign("aprivo-device-v1|activate|short|challenge"));
        Assert.Throws<InvalidDataException>(() => LicenseDevice.StoreSession(new string('x', 5001)));
    }

    [Fact]
    public void ManagedUpdatesKeepTheirWindowAndDeferral()
    {
        // The window runs from 22 to 6 and wraps past midnight, so 23:00 and 03:00 are inside and
        // noon is not.
        var night = new ManagedDesktopPolicy(StartHour: 22, EndHour: 6);
        Assert.True(night.InWindow(new DateTime(2026, 1, 1, 23, 0, 0)));
        Assert.True(night.InWindow(new DateTime(2026, 1, 1, 3, 0, 0)));
        Assert.False(night.InWindow(new DateTime(2026, 1, 1, 12, 0, 0)));

        var deferred = new ManagedDesktopPolicy(DeferDays: 7);
        var now = DateTimeOffset.UtcNow;
        // With a 7-day deferral, a release from 8 days ago is allowed and one from yesterday is
        // not.
        Assert.True(deferred.ReleaseAllowed(now.AddDays(-8).ToUnixTimeMilliseconds(), now));
        Assert.False(deferred.ReleaseAllowed(now.AddDays(-1).ToUnixTimeMilliseconds(), now));
        // A release time of zero is refused even though it lies far in the past.
        Assert.False(deferred.ReleaseAllowed(0, now));
    }

    [Fact]
    public async Task InstallerStartupFailsOnlyOnANonZeroExit()
    {
        // A non-zero exit code makes the observation throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => InstallerLauncher.ObserveStartupAsync(() => Task.FromResult<int?>(1603), 3));
        var calls = 0;
        // null means no exit yet, so polling continues. The second call returns 0 and observation
        // stops there, which is why calls ends at exactly 2.
        await InstallerLauncher.ObserveStartupAsync(() => Task.FromResult<int?>(++calls == 2 ? 0 : null), 5);
        Assert.Equal(2, calls);
    }
}

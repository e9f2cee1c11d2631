/*
 * Keeps a tamper-resistant licensing clock: a trusted Unix-millisecond time is stored in a
 * protected file and advanced by the larger of wall-clock and monotonic-tick progress, while a
 * registry mark records the highest wall time and issue time ever seen. Accept (online,
 * nonce-bound) and AcceptOffline verify signed tokens and reset or raise the clock. Observe
 * reports the current trusted time. Every public entry takes ClockGate, so the cached state,
 * savedTick, mark and nonces are only touched under that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace PdfToolkit;

internal static class LicenseClock
{
    /// <summary>
    /// TrustedAt is the trusted time in ms, WallAt and TickAt are the wall clock and TickCount64 at
    /// that moment, and MaxWall is the highest wall time observed.
    /// </summary>
    internal sealed record State(long TrustedAt, long WallAt, long MaxWall, long TickAt);
    private static readonly object ClockGate = new();
    private static readonly Dictionary<string, long> nonces = new();

    /// <summary>
    /// Clears the cache so the next Observe reloads clock.bin. A savedTick of zero makes the next
    /// advancing Observe save at once, and dropping the nonces invalidates any pending online
    /// challenge.
    /// </summary>
    internal static void ResetAfterReconnect()
    {
        lock (ClockGate)
        {
            state = null;
            savedTick = 0;
            nonces.Clear();
        }
    }

    internal static void RememberChallenge(string message)
    {
        lock (ClockGate) RememberChallengeCore(message);
    }

    /// <summary>
    /// Only four-field messages whose second field is activate or sync are kept; the third field is
    /// the nonce. Entries older than 120000 ms are pruned first, and a repeated nonce just gets a
    /// fresh timestamp.
    /// </summary>
    private static void RememberChallengeCore(string message)
    {
        var p = message.Split('|');
        if (p.Length == 4 && p[1] is "activate" or "sync")
        {
            foreach (var old in nonces.Where(p => Environment.TickCount64 - p.Value > 120000).ToArray()) nonces.Remove(old.Key);
            nonces[p[2]] = Environment.TickCount64;
        }
    }

    /// <summary>
    /// Takes the larger of the wall and tick elapsed times, each floored at zero. Example:
    /// TrustedAt 1000, WallAt 5000, TickAt 200, wall 8000, tick 700 gives max(1000+3000, 1000+500)
    /// = 4000. Exceeded means the wall clock is more than 300000 ms behind MaxWall.
    /// </summary>
    internal static (long PreviousUnix,bool Exceeded) Evaluate(State s,long wall,long tick) =>
        (Math.Max(s.TrustedAt + Math.Max(0,wall-s.WallAt),s.TrustedAt + Math.Max(0,tick-s.TickAt)),wall + 300000 < s.MaxWall);

    static string ClockFile => Path.Combine(LicenseDevice.DirectoryPath,"clock.bin");

    internal sealed record Mark(long MaxWall, long MaxIat);
    /// <summary>
    /// Swappable delegates for the mark store; by default it is a protected binary value under the
    /// current user's registry key.
    /// </summary>
    internal static Func<Mark?> ReadMark = ReadRegistryMark;
    internal static Action<Mark> WriteMark = WriteRegistryMark;
    const string MarkKey = @"Software\TelroTro\Licensing";
    static Mark? mark;
    static Mark? ReadRegistryMark()
    {
        try {
            using var key = Registry.CurrentUser.OpenSubKey(MarkKey);
            // A missing key, an unprotected value or any exception yields null, which CurrentMark
            // treats as Mark(0, 0).
            return key?.GetValue("Clock") is byte[] value && LocalDataProtection.IsProtected(value) ? JsonSerializer.Deserialize<Mark>(LocalDataProtection.Unprotect(value, DataPurpose.License, false, out _)) : null;
        } catch { return null; }
    }
    static void WriteRegistryMark(Mark value)
    {
        try {
            using var key = Registry.CurrentUser.CreateSubKey(MarkKey);
            key.SetValue("Clock", LocalDataProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(value), DataPurpose.License), RegistryValueKind.Binary);
        } catch { }
    }
    static Mark CurrentMark()
    {
        var value = mark ?? ReadMark() ?? new Mark(0, 0);
        mark = value;
        return value;
    }
    /// <summary>
    /// Writes only when a value rises, merging per field: current (100, 50) with wall 90 and iat 60
    /// becomes (100, 60).
    /// </summary>
    static void RaiseMark(long wall,long iat)
    {
        var current = CurrentMark();
        if (wall <= current.MaxWall && iat <= current.MaxIat) return;
        mark = new Mark(Math.Max(current.MaxWall,wall),Math.Max(current.MaxIat,iat));
        WriteMark(mark);
    }

    static State? state;
    static long savedTick;
    /// <summary>
    /// Persists the state, resets the save timer and raises only the mark's MaxWall.
    /// </summary>
    static void Save(State value)
    {
        ProtectedFile.Write(ClockFile,JsonSerializer.SerializeToUtf8Bytes(value));
        state = value;
        savedTick = Environment.TickCount64;
        RaiseMark(value.MaxWall,0);
    }

    internal static object Observe() { lock (ClockGate) return ObserveCore(); }

    static object ObserveCore()
    {
        try {
            // TickAt is replaced on load because a tick saved before a restart is not comparable
            // with the current tick. MaxWall is lifted to the registry mark so that deleting or
            // restoring the file cannot lower it.
            if (state is null) { if(!File.Exists(ClockFile))return new{now=0L,requiresOnline=true}; state = JsonSerializer.Deserialize<State>(ProtectedFile.Read(ClockFile))! with {TickAt=Environment.TickCount64}; var current=CurrentMark();if(current.MaxWall>state.MaxWall)state=state with{MaxWall=current.MaxWall}; }
            var wall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var (now, exceeded) = Evaluate(state, wall, Environment.TickCount64);
            // When the clock is not exceeded, the state advances in memory every time but is
            // written to disk at most once per 60000 ms of ticks. When exceeded, the state stays
            // frozen.
            if (!exceeded) { var next = new State(now, wall, Math.Max(wall, state.MaxWall), Environment.TickCount64); if (Environment.TickCount64 - savedTick >= 60000) Save(next); else state = next; }
            return new { now, requiresOnline = exceeded };
        } catch { return new { now = 0L, requiresOnline = true }; }
    }

    internal static object AcceptOffline(string token,string publicKey,string installation) { lock(ClockGate) return AcceptOfflineCore(token,publicKey,installation); }

    static object AcceptOfflineCore(string token,string publicKey,string installation)
    {
        // Converts base64url to base64 and pads to a multiple of four: a length of 6 gives
        // (6+3)/4*4 = 8, so two '=' are added.
        byte[] Decode(string q){
            q=q.Replace('-','+').Replace('_','/');
            return Convert.FromBase64String(q.PadRight((q.Length+3)/4*4,'='));
        }
        var p=token.Split('.');
        if(p.Length!=2||token.Length>16000)throw new InvalidDataException("Invalid offline license.");
        using var signer=ECDsa.Create();
        signer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey),out _);
        // The signature covers the UTF-8 text of the encoded payload, not the decoded JSON.
        if(!signer.VerifyData(Encoding.UTF8.GetBytes(p[0]),Decode(p[1]),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new InvalidDataException("Invalid license signature.");
        using var doc=JsonDocument.Parse(Decode(p[0]));
        var r=doc.RootElement;
        var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var iat=r.GetProperty("iat").GetInt64();
        var exp=r.GetProperty("exp").GetInt64();
        // Also bounds the issue time to at most 300000 ms in the future and the lifetime to at
        // most 31536000000 ms.
        if(r.GetProperty("typ").GetString()!="valvitor-license-offline-v1"||r.GetProperty("iss").GetString()!="https://license-issuer.example"||r.GetProperty("product").GetString()!="zalnoto-pdf"||r.GetProperty("d").GetString()!=installation||iat<1577836800000||iat>now+300000||exp<=now||exp<=iat||exp-iat>31536000000)throw new InvalidDataException("This license is invalid, expired, or belongs to another installation.");
        var claimedPlan=r.GetProperty("ed").GetString();
        if(claimedPlan!="pro"&&claimedPlan!="business"&&claimedPlan!="enterprise")throw new InvalidDataException("This license is invalid, expired, or belongs to another installation.");
        if(r.GetProperty("major").GetInt32()<1||string.IsNullOrEmpty(r.GetProperty("lid").GetString())||string.IsNullOrEmpty(r.GetProperty("aid").GetString())||string.IsNullOrEmpty(r.GetProperty("sub").GetString()))throw new InvalidDataException("This license is invalid, expired, or belongs to another installation.");
        // Rejects the import if the wall clock is over 300000 ms behind the highest seen wall
        // time, or over 86400000 ms behind the highest issue time.
        var previous=CurrentMark();if(now+300000<previous.MaxWall||now+86400000<previous.MaxIat)throw new InvalidDataException("The computer date is earlier than expected. Correct the date and time, then import again.");
        // The import is judged at the latest known time, so an old clock cannot revive an expired
        // token.
        var startupNow=Math.Max(now,Math.Max(iat,previous.MaxIat));
        if(File.Exists(ClockFile)){
            // Observe takes ClockGate again; C# locks are reentrant, so the nested call does not
            // block.
            var observed=JsonSerializer.Serialize(Observe());
            using var clock=JsonDocument.Parse(observed);
            if(clock.RootElement.GetProperty("requiresOnline").GetBoolean())throw new InvalidDataException("Connect online to restore the protected device clock before importing.");
            startupNow=Math.Max(startupNow,clock.RootElement.GetProperty("now").GetInt64());
        }
        // Expiry is checked against startupNow rather than the raw clock, unlike the earlier exp
        // <= now check.
        if (exp <= startupNow) throw new InvalidDataException("This offline license has expired.");
        NativeEntitlement.Verify(token, publicKey, installation, startupNow);
        Save(new State(startupNow,now,Math.Max(now,previous.MaxWall),Environment.TickCount64));
        RaiseMark(now,iat);
        return new{now=startupNow,requiresOnline=false};
    }

    internal static object Accept(string token, string publicKey, string installation) { lock(ClockGate) return AcceptCore(token,publicKey,installation); }

    static object AcceptCore(string token, string publicKey, string installation)
    {
        byte[] Decode(string q){
            q=q.Replace('-','+').Replace('_','/');
            return Convert.FromBase64String(q.PadRight((q.Length+3)/4*4,'='));
        }
        var p = token.Split('.'); if (p.Length != 2 || token.Length > 16000) throw new InvalidDataException("Invalid license response.");
        using var signer = ECDsa.Create();
        signer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey),out _);
        if(!signer.VerifyData(Encoding.UTF8.GetBytes(p[0]),Decode(p[1]),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new InvalidDataException("Invalid server signature.");
        using var doc=JsonDocument.Parse(Decode(p[0]));
        // The proof must be a nonce recorded by RememberChallenge no more than 120000 ms earlier.
        var c=doc.RootElement;if(c.GetProperty("typ").GetString()!="valvitor-license-v1"||c.GetProperty("iss").GetString()!="https://license-issuer.example"||c.GetProperty("product").GetString()!="zalnoto-pdf"||c.GetProperty("d").GetString()!=installation||!c.TryGetProperty("proof",out var proof)||proof.ValueKind!=JsonValueKind.String||!nonces.TryGetValue(proof.GetString()!,out var started)||Environment.TickCount64-started>120000)throw new InvalidDataException("A fresh online license check is required.");
        // Online responses may have a lifetime of at most 604800000 ms.
        var issued=c.GetProperty("iat").GetInt64();var expires=c.GetProperty("exp").GetInt64();if(issued < 1577836800000 || expires <= issued || expires-issued>604800000)throw new InvalidDataException("Invalid server verification period.");
        if(issued+300000<CurrentMark().MaxIat)throw new InvalidDataException("A fresh online license check is required.");
        // The nonce is removed so that a response can be used only once. The mark is then
        // overwritten with MaxWall set to the current wall time, even if the stored value was
        // higher. The trusted time becomes the server's issue time.
        nonces.Remove(proof.GetString()!);var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();Save(new State(issued,now,now,Environment.TickCount64));mark=new Mark(now,Math.Max(CurrentMark().MaxIat,issued));WriteMark(mark);return new{now=issued,requiresOnline=false};
    }
}

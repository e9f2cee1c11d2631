/*
 * Wraps Windows DPAPI for the current user and tags each sealed value with a header that records
 * how it was sealed. The old format is the first header followed by the sealed blob. The purpose
 * format is the second header, one purpose byte, and a blob sealed with entropy for that purpose,
 * so a value sealed for one purpose fails to unseal for another. ProtectedFile writes every file
 * in the License format through a temporary file, and when it reads an old-format file it rewrites
 * it in place.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
namespace PdfToolkit;
/// <summary>Which key a protected value belongs to; Legacy is the old format without entropy.</summary>
public enum DataPurpose : byte { Legacy, License, Renderer }
/// <summary>Protects small local secrets with the current Windows account key.</summary>
public static class LocalDataProtection
{
    /// <summary>
    /// Both headers are 17 ASCII bytes long. In the purpose format the purpose byte therefore sits
    /// at offset 17, and the sealed blob starts at offset 18.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("VALVITOR-DPAPI-1\n");
    static readonly byte[] Magic2 = Encoding.ASCII.GetBytes("BELTETOR-DPAPI-2\n");
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public IntPtr Data;
    }
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr data);
    /// <summary>
    /// Each purpose gets a fixed 32-byte SHA-256 digest as entropy. Legacy gets none, which matches
    /// values sealed in the old format.
    /// </summary>
    static byte[]? Entropy(DataPurpose purpose) => purpose switch
    {
        DataPurpose.License => SHA256.HashData(Encoding.ASCII.GetBytes("beltetor-dpapi|license|v2|7c1f0e9a")),
        DataPurpose.Renderer => SHA256.HashData(Encoding.ASCII.GetBytes("beltetor-dpapi|renderer|v2|3b8d52e4")),
        _ => null,
    };
    public static bool IsProtected(byte[] data) => data.AsSpan().StartsWith(Magic) || data.AsSpan().StartsWith(Magic2);
    static byte[] Transform(byte[] data, bool protect, byte[]? entropy)
    {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Local data protection requires Windows.");
        // At least one byte is allocated, so an empty input still passes a valid pointer to the
        // native call.
        var input = new Blob { Size = data.Length, Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var output = new Blob(); var entropyPointer = IntPtr.Zero; var entropyBlobPointer = IntPtr.Zero;
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            if(entropy is not null)
            {
                entropyPointer = Marshal.AllocHGlobal(entropy.Length); Marshal.Copy(entropy, 0, entropyPointer, entropy.Length);
                entropyBlobPointer = Marshal.AllocHGlobal(Marshal.SizeOf<Blob>());
                // DPAPI takes entropy as a pointer to its own size-and-pointer pair. The bytes and
                // the pair are therefore allocated separately, and both are freed below.
                Marshal.StructureToPtr(new Blob { Size = entropy.Length, Data = entropyPointer }, entropyBlobPointer, false);
            }
            // Flag 1 is CRYPTPROTECT_UI_FORBIDDEN, so the call fails instead of prompting the
            // user, and the Win32 error code becomes the exception.
            if(!(protect ? CryptProtectData(ref input, "TelroTro local data", entropyBlobPointer, 0, 0, 1, out output) : CryptUnprotectData(ref input, 0, entropyBlobPointer, 0, 0, 1, out output))) throw new CryptographicException(Marshal.GetLastWin32Error());
            var result = new byte[output.Size]; Marshal.Copy(output.Data, result, 0, result.Length); return result;
        }
        finally
        {
            // The output buffer is allocated by DPAPI and must be released with LocalFree, while
            // the input buffers came from AllocHGlobal.
            if(output.Data != IntPtr.Zero) LocalFree(output.Data);
            Marshal.FreeHGlobal(input.Data);
            if(entropyBlobPointer != IntPtr.Zero) Marshal.FreeHGlobal(entropyBlobPointer);
            if(entropyPointer != IntPtr.Zero) Marshal.FreeHGlobal(entropyPointer);
        }
    }
    public static byte[] Protect(byte[] data) => Magic.Concat(Transform(data, true, null)).ToArray();
    public static byte[] Unprotect(byte[] data)
    {
        // This overload has no purpose to check against, so purpose-tagged data is refused.
        if(data.AsSpan().StartsWith(Magic2)) throw new CryptographicException("Protected data belongs to another purpose.");
        return data.AsSpan().StartsWith(Magic) ? Transform(data[Magic.Length..], false, null) : data;
    }
    public static byte[] Protect(byte[] data, DataPurpose purpose)
    {
        if(purpose == DataPurpose.Legacy) return Protect(data);
        // For example, License is byte 1, so the result is the 17-byte header, then the byte 1,
        // then the sealed blob.
        var raw = Transform(data, true, Entropy(purpose)!); var value = new byte[Magic2.Length + 1 + raw.Length]; var offset = 0;
        ReadOnlySpan<byte> magicSpan = Magic2; magicSpan.CopyTo(value.AsSpan(offset, magicSpan.Length)); offset += magicSpan.Length;
        value[offset++] = (byte)purpose;
        ReadOnlySpan<byte> raw2 = raw; raw2.CopyTo(value.AsSpan(offset, raw2.Length)); offset += raw2.Length;
        return value;
    }
    public static byte[] Unprotect(byte[] data, DataPurpose purpose, bool allowLegacy, out bool legacy)
    {
        legacy = false;
        if(data.AsSpan().StartsWith(Magic2))
        {
            // A value that holds only the header, or is tagged for a different purpose, is
            // rejected before any decryption is attempted.
            if(data.Length <= Magic2.Length || data[Magic2.Length] != (byte)purpose) throw new CryptographicException("Protected data belongs to another purpose.");
            return Transform(data[(Magic2.Length + 1)..], false, Entropy(purpose));
        }
        // Old-format data is accepted only when the caller allows it, and legacy tells the caller
        // that the value should be saved again in the new format.
        if(allowLegacy && data.AsSpan().StartsWith(Magic)) { legacy = true; return Transform(data[Magic.Length..], false, null); }
        throw new CryptographicException("Invalid protected data.");
    }
}
internal static class ProtectedFile
{
    internal static void Write(string target, byte[] value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Each write gets its own temporary file, and CreateNew fails rather than reuse a file
        // that already exists.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Values are always sealed for the License purpose, and Flush(true) pushes the bytes
            // to disk before the rename.
            using(var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var data = LocalDataProtection.Protect(value, DataPurpose.License); stream.Write(data); stream.Flush(true); }
            // Replaces the target in a single rename. If writing or moving throws, the finally
            // block removes the leftover temporary file.
            File.Move(temporary, target, true);
        }
        finally { if(File.Exists(temporary)) File.Delete(temporary); }
    }
    internal static byte[] Read(string path)
    {
        // Data that carries neither header is refused before any decryption.
        var data = File.ReadAllBytes(path); if(!LocalDataProtection.IsProtected(data)) throw new CryptographicException("Invalid protected license data.");
        // An old-format file is rewritten in the License format. An I/O failure during that
        // rewrite is ignored, so the read still returns the value.
        var value = LocalDataProtection.Unprotect(data, DataPurpose.License, true, out var legacy); if(legacy) { try { Write(path, value); } catch(IOException) { } }
        return value;
    }
}

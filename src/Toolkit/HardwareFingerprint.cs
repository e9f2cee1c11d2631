/*
 * Builds two salted SHA-256 fingerprints of the local machine: one from the registry machine GUID,
 * falling back to the computer name, and one from BIOS and board registry values plus the
 * processor count. The SMBIOS firmware UUID is put at the front of that hardware list, or the
 * system volume serial is appended at the end when no usable UUID is found. Every reader swallows
 * its errors and yields an empty string, so missing data changes the hashed input instead of
 * failing the call.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace PdfToolkit;

/// <summary>
/// Salted local fingerprint: SHA-256 hashes of the machine GUID and of hardware identifiers.
/// The firmware UUID is preferred; the system volume serial is used when it is unreadable.
/// </summary>
internal static class HardwareFingerprint
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string root, nint volumeName, int volumeNameSize, out uint serial, out uint maxComponent, out uint flags, nint fileSystemName, int fileSystemNameSize);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    /// <summary>
    /// Walks the raw SMBIOS table to the first Type 1 structure and returns its 16 UUID bytes as
    /// uppercase hex, or "" on any failure.
    /// </summary>
    private static string SmbiosUuid()
    {
        try
        {
            const uint RsmbProvider = 0x52534D42; // 'RSMB'
            // A call with a null buffer and size 0 only reports the required table size.
            var length = GetSystemFirmwareTable(RsmbProvider, 0, null, 0);
            if (length is < 8 or > 1024 * 1024) return "";
            var table = new byte[length];
            if (GetSystemFirmwareTable(RsmbProvider, 0, table, length) != length) return "";
            // The length of the structure data sits at offset 4 of the 8-byte raw header; clamping
            // to the buffer keeps a header that claims more data from reading past what was
            // returned.
            var structLength = BitConverter.ToInt32(table, 4);
            var end = Math.Min(table.Length, 8 + structLength);
            var offset = 8;
            while (offset + 4 <= end)
            {
                var type = table[offset];
                var length1 = table[offset + 1];
                // A formatted area shorter than 4 bytes or running past the data ends the walk
                // instead of looping or overrunning.
                if (length1 < 4 || offset + length1 > end) break;
                // At least 24 bytes are required so the UUID at offsets 8 to 23 lies inside the
                // formatted area.
                if (type == 1 && length1 >= 24) // Type 1: System Information
                {
                    var uuid = table.AsSpan(offset + 8, 16).ToArray();
                    // An all-zero or all-0xff UUID counts as absent, so Compute falls back to the
                    // volume serial.
                    if (uuid.All(b => b == 0) || uuid.All(b => b == 0xff)) return "";
                    return Convert.ToHexString(uuid);
                }
                if (type == 127) break;
                // Skips the string set, which ends in two NULs: for a 27-byte structure at offset
                // 8 followed by "A",0,0, next scans from 35 to 36 and offset becomes 38.
                var next = offset + length1;
                while (next + 1 < end && !(table[next] == 0 && table[next + 1] == 0)) next++;
                offset = next + 2;
            }
        }
        catch { }
        return "";
    }
    /// <summary>
    /// The fixed prefix and kind label make identical inputs hash differently per kind; the output
    /// is 64 lowercase hex characters.
    /// </summary>
    private static string Hash(string kind, string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("beltetor-hw1|" + kind + "|" + value))).ToLowerInvariant();
    private static string Read(RegistryKey root, string path, string name)
    {
        try
        {
            // Only LocalMachine is told apart; any other root opens CurrentUser.
            var view = root == Registry.LocalMachine
                ? RegistryHive.LocalMachine
                : RegistryHive.CurrentUser;
            // Choosing the view to match the OS keeps a 32-bit process from being redirected to
            // 32-bit registry copies on 64-bit Windows.
            using var local = RegistryKey.OpenBaseKey(view, Environment.Is64BitOperatingSystem
                ? RegistryView.Registry64 : RegistryView.Registry32);
            using var key = local.OpenSubKey(path);
            // Missing keys or non-string values yield "".
            return ((key?.GetValue(name)) as string ?? "").Trim();
        }
        catch { return ""; }
    }

    internal static (string machine, string hardware) Compute()
    {
        var machine = Read(Registry.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        // Empty reads stay in the list, so positions remain stable in the joined text, e.g. a
        // missing SKU gives "a|b|c|d||8".
        var entropy = new List<string>
        {
            Read(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
            Read(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
            Read(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer"),
            Read(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct"),
            Read(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemSKU"),
            Environment.ProcessorCount.ToString(),
        };
        var uuid = SmbiosUuid();
        if (uuid.Length > 0) entropy.Insert(0, "uuid:" + uuid);
        else try
        {
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            // Null name buffers with zero sizes request only the serial, formatted as 8 lowercase
            // hex digits.
            if (GetVolumeInformation(systemRoot, 0, 0, out var serial, out _, out _, 0, 0))
                entropy.Add(serial.ToString("x8"));
        }
        catch { }
        if (machine.Length == 0) machine = Environment.MachineName;
        // Both inputs are lowercased so case differences in registry text leave the digests
        // unchanged.
        return (Hash("machine", machine.ToLowerInvariant()), Hash("hardware", string.Join("|", entropy).ToLowerInvariant()));
    }
}

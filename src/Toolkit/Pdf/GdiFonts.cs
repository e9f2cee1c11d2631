/*
 * Lists installed TrueType families and turns a requested family into the bytes of the font
 * Windows actually maps it to. Both entry points work on a temporary memory DC that is released in
 * finally. Resolve must keep its font selected into that DC while GetTextFaceW and GetFontData
 * run, since both read the DC's current font, and only then restores the previous object before
 * deleting the font and DC.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfToolkit;

/// <summary>
/// Windows font enumeration and mapping through GDI. Resolves a family to the mapped font's
/// bytes and checks its OS/2 embedding permissions.
/// </summary>
internal static class GdiFonts
{
    /// <summary>
    /// Mirrors the Win32 LOGFONTW layout; field order and the 32-character face buffer must match
    /// it or marshaling misplaces fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct LogFont
    {
        public int Height, Width, Escapement, Orientation, Weight;
        public byte Italic, Underline, StrikeOut, CharSet, OutPrecision, ClipPrecision, Quality, PitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FaceName;
    }

    /// <summary>
    /// Returning nonzero tells GDI to keep enumerating.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int FontCallback(nint font, nint metric, uint type, nint data);

    [DllImport("gdi32.dll", ExactSpelling = true)] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll", ExactSpelling = true)] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll", ExactSpelling = true)] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll", ExactSpelling = true)] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateFontIndirectW(ref LogFont font);
    [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int EnumFontFamiliesExW(nint dc, ref LogFont font, FontCallback callback, nint data, uint flags);
    [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetTextFaceW(nint dc, int count, StringBuilder name);
    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern uint GetFontData(nint dc, uint table, uint offset, [Out] byte[]? buffer, uint size);

    internal static string[] Available()
    {
        var dc = CreateCompatibleDC(nint.Zero);
        if (dc == nint.Zero) throw new IOException("Windows font enumeration is unavailable.");
        try
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // CharSet 1 with an empty face lists every family; a face can be reported once per
            // character set, so the case-insensitive set collapses repeats.
            var query = new LogFont { CharSet = 1, FaceName = "" };
            FontCallback callback = (font, _, type, _) =>
            {
                var face = Marshal.PtrToStructure<LogFont>(font).FaceName;
                // Keeps only reports whose type has flag 0x4 and drops '@' vertical-writing
                // variants.
                if ((type & 0x4) != 0 && !string.IsNullOrWhiteSpace(face) && !face.StartsWith('@')) names.Add(face);
                return 1;
            };
            EnumFontFamiliesExW(dc, ref query, callback, nint.Zero, 0);
            // Keeps the delegate reachable until the native enumeration has returned.
            GC.KeepAlive(callback);
            return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        finally { DeleteDC(dc); }
    }

    /// <summary>
    /// Name is the face GDI selected, which can differ from the requested family.
    /// </summary>
    internal sealed record Result(string Name, byte[] Bytes, bool SubsetAllowed);

    internal static Result Resolve(string family, bool bold, bool italic, int flags = 0, int weight = 0)
    {
        if (string.IsNullOrWhiteSpace(family) || family.Length > 160 || family.Any(char.IsControl)) throw new InvalidDataException("Invalid font family.");
        // Strips a PDF subset tag, e.g. "ABCDEF+Arial" becomes "Arial"; only exactly six uppercase
        // letters and '+' match.
        family = Regex.Replace(family, "^[A-Z]{6}\\+", "");
        // 31 characters plus the terminator fill the 32-character FaceName.
        if (family.Length > 31) family = family[..31];
        var dc = CreateCompatibleDC(nint.Zero);
        if (dc == nint.Zero) throw new IOException("Windows font mapping is unavailable.");
        nint font = nint.Zero, old = nint.Zero;
        try
        {
            // Negative height asks for a 1000-unit character height; bold forces 700, otherwise
            // weight 600 stays 600 while 950 or 0 becomes 400.
            var logFont = new LogFont
            {
                FaceName = family,
                Height = -1000,
                Weight = bold ? 700 : weight is >= 100 and <= 900 ? weight : 400,
                Italic = (byte)(italic ? 1 : 0),
                CharSet = 1,
                OutPrecision = 4,
                PitchAndFamily = (byte)((flags & 1) != 0 ? 49 : (flags & 2) != 0 ? 18 : 34),
            };
            font = CreateFontIndirectW(ref logFont);
            if (font == nint.Zero) throw new IOException("Windows could not create a compatible font.");
            old = SelectObject(dc, font);
            // -1 is the GDI error return, treated like a failed selection.
            if (old == nint.Zero || old == new nint(-1)) throw new IOException("Windows could not select a compatible font.");
            var actual = new StringBuilder(256);
            if (GetTextFaceW(dc, actual.Capacity, actual) == 0) throw new IOException("Windows could not identify the selected font.");
            var os2 = new byte[10];
            const uint Os2 = 0x322F534F; // OS/2
            // fsType is the big-endian 16-bit value at offset 8 of the OS/2 table, so 10 bytes
            // must be readable.
            if (GetFontData(dc, Os2, 0, os2, 10) != 10) throw new InvalidDataException("The selected font has no readable embedding permissions. Select another font.");
            var fsType = BinaryPrimitives.ReadUInt16BigEndian(os2.AsSpan(8, 2));
            // Restricted-license and bitmap-only embedding are not outline embedding.
            if ((fsType & 0x202) != 0) throw new InvalidDataException("The selected font does not permit outline embedding. Select another font.");
            const uint FullFont = 0;
            // Table tag 0 addresses the whole font file; a null buffer returns its size.
            var length = GetFontData(dc, FullFont, 0, null, 0);
            // 12 bytes is the smallest sfnt header; the error return 0xFFFFFFFF also fails the 20
            // MiB cap.
            if (length is < 12 or > 20 * 1024 * 1024) throw new InvalidDataException("The selected font format or size cannot be embedded.");
            var bytes = new byte[length];
            if (GetFontData(dc, FullFont, 0, bytes, length) != length) throw new IOException("Windows could not read the selected font.");
            // Subsetting is allowed only when fsType bit 0x100 is clear.
            return new Result(actual.ToString(), bytes, (fsType & 0x100) == 0);
        }
        finally
        {
            // The font is deselected before DeleteObject so it is not deleted while still selected
            // into the DC.
            if (old != nint.Zero && old != new nint(-1)) SelectObject(dc, old);
            if (font != nint.Zero) DeleteObject(font);
            DeleteDC(dc);
        }
    }
}

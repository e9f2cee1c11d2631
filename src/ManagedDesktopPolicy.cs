/*
 * Builds the desktop update and crash-reporting policy from machine-wide registry values and
 * combines it with the user's preferences. Read works out whether the install is an MSI deployment
 * from an install key or a marker file. It then passes a license check and a policy-value lookup
 * to FromSources. FromSources honours update settings only when that check reports an eligible
 * enterprise license. FromValues keeps each value within its allowed range, and OfficeFonts
 * exposes only installed fonts from a fixed list.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
namespace PdfToolkit;
internal sealed record ManagedDesktopPolicy(
    bool Enterprise = false,
    bool Msi = false,
    int UpdateMode = -1,
    int IntervalHours = 24,
    int DeferDays = 0,
    int StartHour = 0,
    int EndHour = 0,
    bool AllowCrashReports = true)
{
    /// <summary>
    /// When true, the app neither checks for nor downloads updates itself. This is the case for an
    /// MSI install or for UpdateMode 0.
    /// </summary>
    internal bool ExternalUpdates => Msi || UpdateMode == 0;
    /// <summary>
    /// UpdateMode -1 means policy did not set a mode, so the user preference decides. Modes 1 and 2
    /// force checking on.
    /// </summary>
    internal bool CheckAutomatically(DesktopPreferences p) =>
        !ExternalUpdates && (UpdateMode > 0 || p.AutoCheckUpdates);
    /// <summary>
    /// Only mode 2 forces downloads. Mode 1 forces checks but never downloads automatically,
    /// because it is neither 2 nor below zero.
    /// </summary>
    internal bool DownloadAutomatically(DesktopPreferences p) =>
        !ExternalUpdates && (UpdateMode == 2 || (UpdateMode < 0 && p.DownloadUpdates));
    internal bool InWindow(DateTime local)
    {
        // Equal hours mean no window, so every hour qualifies. The defaults of 0 and 0 fall into
        // this case.
        if (StartHour == EndHour) return true;
        // A start later than the end wraps past midnight. For example, start 22 and end 6 allow
        // hours 22–23 and 0–5.
        return StartHour < EndHour
            ? local.Hour >= StartHour && local.Hour < EndHour
            : local.Hour >= StartHour || local.Hour < EndHour;
    }
    /// <summary>
    /// issued is in Unix milliseconds. With DeferDays 7, a release issued at time T becomes allowed
    /// once now is at least T plus 7 days.
    /// </summary>
    internal bool ReleaseAllowed(long issued, DateTimeOffset now)
    {
        if (DeferDays == 0) return true;
        // Reject absent/zero/negative timestamps: they would otherwise fail
        // open and make any update immediately installable.
        return issued > 0 && issued <= now.AddDays(-DeferDays).ToUnixTimeMilliseconds();
    }
    internal static ManagedDesktopPolicy FromValues(
        bool enterprise, bool msi, Func<string, int?> value)
    {
        // A value that is missing or outside min..max falls back to the default. For example,
        // UpdateIntervalHours 200 becomes 24 and 3 also becomes 24.
        int Get(string key, int fallback, int min, int max) =>
            value(key) is int n && n >= min && n <= max ? n : fallback;
        // Without enterprise, every update setting stays at its default. AllowCrashReports is
        // still read, and only an explicit 0 turns it off.
        return new(
            enterprise,
            msi,
            enterprise ? Get("UpdateMode", -1, 0, 2) : -1,
            enterprise ? Get("UpdateIntervalHours", 24, 6, 168) : 24,
            enterprise ? Get("UpdateDeferDays", 0, 0, 90) : 0,
            enterprise ? Get("UpdateWindowStartHour", 0, 0, 23) : 0,
            enterprise ? Get("UpdateWindowEndHour", 0, 0, 23) : 0,
            // Crash reporting stays on unless the organization has disabled it.
            value("AllowCrashReports") is not 0);
    }
    internal static ManagedDesktopPolicy FromSources(
        bool msi, Func<bool> entitlement, Func<string, int?> value)
    {
        bool enterprise = false;
        // Only a verifiable license may create administrative policy; any
        // failure to read the signed entitlement leaves such controls disabled.
        try { enterprise = entitlement(); } catch { }
        // If the value lookup throws, the result has enterprise off and crash reporting off.
        try { return FromValues(enterprise, msi, value); }
        catch { return new ManagedDesktopPolicy(false, msi, -1, 24, 0, 0, 0, false); }
    }
    internal static ManagedDesktopPolicy Read()
    {
        bool msi = false;
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32);
            using var install = root.OpenSubKey(@"Software\TelroTro\Install");
            // An install counts as MSI only if Kind is "msi" and Path resolves to the running
            // app's directory. The comparison uses full paths, ignores case and trims trailing
            // separators. A missing Path resolves to the current directory.
            msi = string.Equals(install?.GetValue("Kind") as string, "msi", StringComparison.OrdinalIgnoreCase) &&
                  string.Equals(
                      Path.GetFullPath(install?.GetValue("Path") as string ?? ".").TrimEnd('\\', '/'),
                      Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\', '/'),
                      StringComparison.OrdinalIgnoreCase);
        }
        catch { }
        // The marker file sets msi even when the registry check failed or threw.
        msi |= File.Exists(Path.Combine(AppContext.BaseDirectory, "enterprise-msi.marker"));
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            using var policies = machine.OpenSubKey(@"Software\Policies\TelroTro");
            // The entitlement requires an enterprise edition that is eligible against the fixed
            // release timestamp. The lookup returns only DWORD values, so a missing value or one
            // of another type yields null, and FromValues then uses the default.
            return FromSources(msi, () =>
            {
                var claims = NativeLicense.Current();
                return claims is { } c &&
                    c.GetProperty("ed").GetString() == "enterprise" &&
                    NativeEntitlement.Eligible(c, 1796391784309L);
            }, key => policies?.GetValue(key) is int n ? n : null);
        }
        catch { return new ManagedDesktopPolicy(false, msi, -1, 24, 0, 0, 0, false); }
    }
}
static class OfficeFonts
{
    static readonly string[] Names = [
        "Arial", "Arial Narrow", "Calibri", "Cambria", "Candara", "Consolas",
        "Constantia", "Corbel", "Courier New", "Georgia", "Impact",
        "Lucida Console", "Lucida Sans Unicode", "Palatino Linotype",
        "Segoe UI", "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana",
        "Aptos", "Aptos Display", "Aptos Narrow", "Book Antiqua",
        "Century Gothic", "Comic Sans MS", "Garamond"
    ];
    /// <summary>
    /// Keeps installed fonts whose names appear in Names, matched case-insensitively, and sorts
    /// them.
    /// </summary>
    internal static string[] Available()
        => GdiFonts.Available().Where(n => Names.Contains(n, StringComparer.OrdinalIgnoreCase))
            .OrderBy(n => n).ToArray();
    internal static byte[] Read(string name, bool bold, bool italic)
    {
        // The name is checked against the filtered list, so a font that is installed but not on
        // the list is rejected too.
        if (!Available().Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("This font is not installed. Select another font.");
        return GdiFonts.Resolve(name, bold, italic, 0, 0).Bytes;
    }
}

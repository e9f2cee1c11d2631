/*
 * Reports whether this application opens PDF files by default, and sends the user to the Windows
 * default-apps settings to choose it. GetStatus asks the shell which executable opens .pdf and
 * compares it with the running process. If the shell gives nothing, it falls back to the per-user
 * UserChoice ProgId. OpenSettings, and MakeDefault through it, first register the ProgId, open
 * command, icon and capabilities in the current user's registry, then launch the settings page
 * that suits the Windows build. The status lookups return null instead of throwing for the
 * exception types they list.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PdfToolkit;

static class DefaultPdfReader
{
    internal const string ProgId = "ValvitorPDF.Document";
    internal const string SettingsUri = "ms-settings:defaultapps?registeredAppUser=ValvitorPDF";
    const uint AssocExecutable = 0x00000002;
    const uint AssocFriendlyAppName = 0x00000004;
    internal const int Windows11Build = 22000;

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern uint AssocQueryString(uint flags, uint str, string association, string? extra, StringBuilder output, ref uint length);
    [DllImport("shell32.dll")] static extern void SHChangeNotify(uint change, uint flags, nint first, nint second);

    /// <summary>
    /// Quotes are stripped and the path is wrapped again: C:\App\x.exe gives "C:\App\x.exe" "%1".
    /// </summary>
    internal static string OpenCommand(string executable) => "\"" + executable.Replace("\"", "") + "\" \"%1\"";

    /// <summary>
    /// A null (unknown) status counts as not default.
    /// </summary>
    internal static bool IsDefault() => GetStatus() == true;

    internal static (string? ApplicationName, string? Executable) GetCurrentApplication() => (Query(AssocFriendlyAppName), Query(AssocExecutable));

    /// <summary>
    /// AssocQueryString returns 0 on success; a failed call or blank output gives null.
    /// </summary>
    static string? Query(uint kind)
    {
        try
        {
            // A 32768-character buffer is passed, with its size as the length value going in and
            // out.
            var output = new StringBuilder(32768);
            var length = (uint)output.Capacity;
            return AssocQueryString(0, kind, ".pdf", "open", output, ref length) == 0 && output.ToString().Trim() is var application && application.Length > 0
                ? application : null;
        }
        catch (Exception error) when (error is ArgumentException or ExternalException or System.Security.SecurityException) { return null; }
    }

    /// <summary>
    /// Returns true or false when a comparison was possible, and null when neither the shell nor
    /// UserChoice gives an answer.
    /// </summary>
    internal static bool? GetStatus()
    {
        try
        {
            var output = new StringBuilder(32768);
            var length = (uint)output.Capacity;
            if (AssocQueryString(0, AssocExecutable, ".pdf", "open", output, ref length) == 0 && !string.IsNullOrWhiteSpace(output.ToString()))
                return MatchesExecutable(output.ToString(), Environment.ProcessPath);
            using var choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice");
            // A missing key or a blank ProgId yields null; otherwise the ProgId is compared
            // without regard to case.
            return choice?.GetValue("ProgId") is string selected && !string.IsNullOrWhiteSpace(selected)
                ? string.Equals(selected, ProgId, StringComparison.OrdinalIgnoreCase) : null;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException or System.Security.SecurityException or UnauthorizedAccessException or ExternalException) { return null; }
    }

    internal static bool? MatchesExecutable(string? selected, string? current)
    {
        try
        {
            // Blank input or a relative path gives null, so only two absolute paths are compared,
            // after normalising and ignoring case.
            if (string.IsNullOrWhiteSpace(selected) || string.IsNullOrWhiteSpace(current) || !Path.IsPathFullyQualified(selected) || !Path.IsPathFullyQualified(current)) return null;
            return string.Equals(Path.GetFullPath(selected), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException or System.Security.SecurityException) { return null; }
    }

    /// <summary>
    /// Builds below 22000 get the general page, so 19045 gives "ms-settings:defaultapps"; later
    /// builds get the URI that names this app.
    /// </summary>
    internal static string SettingsUriForBuild(int build) => build < Windows11Build ? "ms-settings:defaultapps" : SettingsUri;

    /// <summary>
    /// Registers and opens settings, then returns the fixed string "settings"; exceptions from
    /// Register propagate.
    /// </summary>
    internal static string MakeDefault(nint owner)
    {
        OpenSettings();
        return "settings";
    }

    internal static void OpenSettings()
    {
        Register();
        Process.Start(new ProcessStartInfo(SettingsUriForBuild(Environment.OSVersion.Version.Build)) { UseShellExecute = true });
    }

    static void Register()
    {
        // Registration is refused unless the process runs from the expected executable file name;
        // the command and icon then point to that file.
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("The application path is unavailable.");
        if (!string.Equals(Path.GetFileName(exe), "TelroTro.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Install and run TelroTro before changing the default reader.");
        // All keys are written under the current user's Classes, so no elevation is needed.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ValvitorPDF.Document"))
            key.SetValue("", "TelroTro Document");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ValvitorPDF.Document\DefaultIcon"))
            key.SetValue("", exe + ",0");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ValvitorPDF.Document\shell\open\command"))
            key.SetValue("", OpenCommand(exe));
        // Lists the ProgId under .pdf Open With; UserChoice is not written, so the user still
        // picks the default in Settings.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
            key.SetValue(ProgId, "");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\ValvitorPDF\Capabilities"))
        {
            key.SetValue("ApplicationName", "TelroTro");
            key.SetValue("ApplicationDescription", "Read, edit, and convert PDF documents.");
            using (var sub = key.CreateSubKey("FileAssociations")) sub.SetValue(".pdf", ProgId);
        }
        // RegisteredApplications points at the Capabilities key, which is how the settings page
        // finds this application.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
            key.SetValue("ValvitorPDF", @"Software\ValvitorPDF\Capabilities");
        // Sends a shell change notification after all the registry writes.
        SHChangeNotify(0x08000000, 0, 0, 0);
    }
}

/*
 * Loads and saves the desktop preferences record as JSON in the per-user local data folder; by
 * default update checks are on, and update downloads and crash reports are off.
 */
using System.IO;
using System.Text.Json;

namespace PdfToolkit;

internal sealed record DesktopPreferences(bool AutoCheckUpdates = true, bool DownloadUpdates = false, bool CrashReports = false)
{
    internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnotoPDF");

    internal static DesktopPreferences Read(string? directory = null)
    {
        try
        {
            // A missing or malformed file falls back to the defaults, and a JSON null gives the
            // same values.
            return JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllBytes(Path.Combine(directory ?? DirectoryPath, "desktop-preferences.json"))) ?? new(true, false, false);
        }
        catch { return new(); }
    }

    internal void Save(string? directory = null)
    {
        directory ??= DirectoryPath;
        Directory.CreateDirectory(directory);
        // The folder is created first, so the first save works, and the file is written through
        // AtomicFile.
        AtomicFile.Write(Path.Combine(directory, "desktop-preferences.json"), JsonSerializer.SerializeToUtf8Bytes(this));
    }
}

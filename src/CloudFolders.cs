/*
 * Keeps a per-user map from cloud provider to local synced folder, in a JSON file under the given
 * folder. Read loads the saved entries and drops unknown or unusable ones. Where no entry is
 * saved, it fills OneDrive from environment variables and Dropbox from the client's own data. Set
 * writes the merged result back through AtomicFile, so detected folders are stored as well, and
 * Resolve returns a folder only if it exists on disk.
 */
using System.IO;
using System.Text.Json;

namespace PdfToolkit;

sealed class CloudFolders(string folder)
{
    /// <summary>
    /// Read keeps only these keys, and Set and Resolve accept only these.
    /// </summary>
    internal static readonly string[] Providers = ["onedrive", "google", "sharepoint", "dropbox"];
    readonly string settings = Path.Combine(folder, "cloud-folders.json");

    internal Dictionary<string, string> Read()
    {
        Dictionary<string, string> values = [];
        // A missing, unreadable or malformed file, or a JSON null, yields an empty map instead of
        // an error.
        try { if (File.Exists(settings)) values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settings)) ?? []; }
        catch (Exception expected) when (expected is JsonException or IOException or UnauthorizedAccessException) { }
        // The keys are copied first so entries can be removed while looping; saved paths are not
        // checked for existence here.
        foreach (var provider in values.Keys.ToArray())
            if (!Providers.Contains(provider) || string.IsNullOrWhiteSpace(values[provider]) || !Path.IsPathFullyQualified(values[provider]))
                values.Remove(provider);
        foreach (var variable in new[] { "OneDriveCommercial", "OneDriveConsumer", "OneDrive" })
        {
            var detected = Environment.GetEnvironmentVariable(variable);
            // The first variable in this order that names an existing directory wins, and a saved
            // OneDrive entry is never replaced.
            if (!values.ContainsKey("onedrive") && !string.IsNullOrEmpty(detected) && Directory.Exists(detected))
                values["onedrive"] = detected;
        }
        if (!values.ContainsKey("dropbox"))
            foreach (var special in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
            {
                try
                {
                    var info = Path.Combine(Environment.GetFolderPath(special), "Dropbox", "info.json");
                    if (!File.Exists(info)) continue;
                    using var document = JsonDocument.Parse(File.ReadAllText(info));
                    // The first account with an existing path is used and the method returns at
                    // once, so roaming data is read only when local data gives nothing.
                    foreach (var account in document.RootElement.EnumerateObject())
                        if (account.Value.TryGetProperty("path", out var path) && path.GetString() is string directory && Directory.Exists(directory))
                        { values["dropbox"] = directory; return values; }
                }
                catch (Exception expected) when (expected is JsonException or IOException or UnauthorizedAccessException) { }
            }
        return values;
    }

    internal void Set(string provider, string? folder)
    {
        if (!Providers.Contains(provider)) throw new ArgumentException("Unknown cloud provider.");
        var values = Read();
        if (folder == null) values.Remove(provider);
        else
        {
            // Relative input is resolved against the current directory before the existence check.
            folder = Path.GetFullPath(folder);
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Select an existing synced cloud folder.");
            values[provider] = folder;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        AtomicFile.Write(settings, System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(values)));
    }

    internal string Resolve(string provider)
    {
        // An unknown provider, a folder neither saved nor detected, and a folder gone from disk
        // all raise the same message.
        if (!Providers.Contains(provider) || !Read().TryGetValue(provider, out var folder) || !Directory.Exists(folder))
            throw new IOException("Choose the synced folder for this provider first. Ensure its sync client is running.");
        return folder;
    }

    internal static bool Contains(string folder, string file)
    {
        // The added separator stops "C:\Sync" from matching "C:\SyncOther\a.pdf"; the folder
        // itself also returns false, and case is ignored.
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(file).StartsWith(directory, StringComparison.OrdinalIgnoreCase);
    }
}

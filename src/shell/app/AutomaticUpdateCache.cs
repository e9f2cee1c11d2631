/*
 * Keeps a one-entry JSON record of a cache folder name and a release hash. Find uses the record
 * only when its hash matches the release and VerifiedUpdate.CheckFile accepts the file again. Save
 * records a new folder and then removes the executable in the previous folder. Errors make Find
 * return null and Save do nothing.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PdfToolkit;

// Index of the last verified executable in the update cache, so a later launch can reuse it after checking it again.
internal static class AutomaticUpdateCache
{
	private sealed record Entry(string Folder, string Hash);

	private static string FileName {
		get { return Path.Combine(DesktopPreferences.DirectoryPath, "auto-update-cache.json"); }
	}

	private static string PathFor(string folder)
	{
		// Only a 32-hex-digit GUID name passes, which keeps separators and ".." out of the folder;
		// reparse-point directories are refused too.
		if (!Guid.TryParseExact(folder, "N", out _)) { return null; }
		string directory = Path.Combine(DesktopPreferences.DirectoryPath, "Updates", folder);
		if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) { return null; }
		return Path.Combine(directory, "TelroTro.exe");
	}

	internal static string Find(VerifiedUpdate.Release release)
	{
		try {
			Entry entry = JsonSerializer.Deserialize<Entry>(File.ReadAllBytes(FileName));
			string candidate = entry == null ? null : PathFor(entry.Folder);
			return entry?.Hash == release.Hash && candidate != null && VerifiedUpdate.CheckFile(candidate, release) ? candidate : null;
		} catch {
			return null;
		}
	}

	internal static void Save(string path, VerifiedUpdate.Release release)
	{
		string folder = Path.GetFileName(Path.GetDirectoryName(path));
		// The path must equal the one PathFor builds, so only an executable inside a valid Updates
		// folder is recorded.
		if (folder == null || PathFor(folder) != path) { return; }
		try {
			Entry previous = null;
			try { previous = JsonSerializer.Deserialize<Entry>(File.ReadAllBytes(FileName)); } catch { }
			// The new record is written before the old file is deleted, so it never names a folder
			// that has already been removed.
			AtomicFile.Write(FileName, JsonSerializer.SerializeToUtf8Bytes(new Entry(folder, release.Hash)));
			if (previous != null && previous.Folder != folder) {
				string old = PathFor(previous.Folder);
				// The non-recursive delete removes the folder only if it is now empty, and any
				// failure is ignored.
				if (old != null) { File.Delete(old); try { Directory.Delete(Path.GetDirectoryName(old), false); } catch { } }
			}
		} catch {
		}
	}
}

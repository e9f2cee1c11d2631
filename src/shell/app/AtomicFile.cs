/*
 * Replaces a file's contents in one step. The full data goes to a uniquely named temporary file in
 * the same folder and is flushed to disk. The optional beforeCommit callback then runs, and the
 * file is replaced or moved over the target. The temporary file is deleted if the commit did not
 * happen.
 */
using System;
using System.IO;

namespace PdfToolkit;

public static class AtomicFile
{
	public static void Write(string path, byte[] data, Action beforeCommit = null)
	{
		path = Path.GetFullPath(path);
		string temporary = Path.Combine(Path.GetDirectoryName(path), "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
		try {
			using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough)) {
				stream.Write(data);
				stream.Flush(true);
			}
			beforeCommit?.Invoke();
			if (File.Exists(path)) {
				File.Replace(temporary, path, null);
			} else {
				File.Move(temporary, path);
			}
		} finally {
			if (File.Exists(temporary)) { File.Delete(temporary); }
		}
	}
}

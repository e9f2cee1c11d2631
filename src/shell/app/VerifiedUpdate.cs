using System;
using System.IO;
using System.Security.Cryptography;

namespace PdfToolkit;

internal static class VerifiedUpdate
{
	internal sealed record Release(string Hash);

	// True only when the file has the release's SHA-256 and an approved publisher signature.
	internal static bool CheckFile(string path, Release release)
	{
		try {
			string hash;
			using (FileStream stream = File.OpenRead(path)) {
				hash = Convert.ToHexString(SHA256.HashData(stream));
			}
			if (!string.Equals(hash, release.Hash, StringComparison.OrdinalIgnoreCase)) {
				return false;
			}
			AuthenticodePolicy.Verify(path);
			return true;
		} catch {
			return false;
		}
	}
}

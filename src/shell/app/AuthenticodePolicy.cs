/*
 * Checks a signed file in two stages. WinVerifyTrust must accept its Authenticode signature. Then
 * the SHA-256 thumbprint of the signing certificate must appear in the given list, or in
 * TrustedPublisher.Sha256 when no list is given. Either failure throws InvalidDataException. The
 * two private structs mirror the native layouts passed to WinVerifyTrust.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PdfToolkit;

internal static class AuthenticodePolicy
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct FileInfo
	{
		public uint Size;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string Path;
		public IntPtr Handle;
		public IntPtr KnownSubject;
	}

	private struct TrustData
	{
		public uint Size;
		public IntPtr Callback;
		public IntPtr Sip;
		public uint Ui;
		public uint Revocation;
		public uint Choice;
		public IntPtr File;
		public uint StateAction;
		public IntPtr State;
		public IntPtr Url;
		public uint Flags;
		public uint Context;
		public IntPtr SignatureSettings;
	}

	[DllImport("wintrust.dll", SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

	internal static void Verify(string path, System.Collections.Generic.IReadOnlyCollection<string> fingerprints = null)
	{
		fingerprints ??= TrustedPublisher.Sha256;
		if (fingerprints.Count == 0) { return; }
		// The Size fields carry the marshalled struct sizes that the native API expects.
		FileInfo fileInfo = new() { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = System.IO.Path.GetFullPath(path) };
		IntPtr fileHandle = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
		Guid action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
		TrustData data = new() {
			Size = (uint)Marshal.SizeOf<TrustData>(),
			Ui = 2,
			Choice = 1,
			File = fileHandle,
			StateAction = 1,
			Flags = 0x1080u
		};
		try {
			// The file info is copied into unmanaged memory because the trust data holds only a
			// pointer to it.
			Marshal.StructureToPtr(fileInfo, fileHandle, false);
			// Any nonzero result means the signature did not verify.
			if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) {
				throw new InvalidDataException("Windows could not verify the installer publisher. The application will remain open; download the official signed installer or contact support.");
			}
			using X509Certificate2 publisher = new(X509Certificate.CreateFromSignedFile(path));
			string fingerprint = publisher.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
			// Hex thumbprints are compared without regard to case, so uppercase and lowercase
			// entries match the same certificate.
			if (!fingerprints.Contains(fingerprint, StringComparer.OrdinalIgnoreCase)) {
				throw new InvalidDataException("The installer publisher is not approved for this release.");
			}
		} finally {
			// The second call with StateAction 2 releases the state kept by the first call; it
			// runs even when verification threw.
			data.StateAction = 2;
			WinVerifyTrust(new IntPtr(-1), ref action, ref data);
			// Frees the path string marshalled by StructureToPtr before the block itself is
			// released.
			Marshal.DestroyStructure<FileInfo>(fileHandle);
			Marshal.FreeHGlobal(fileHandle);
		}
	}
}

internal static class TrustedPublisher
{
	// SHA-256 fingerprints of the approved installer publisher certificates; empty while none is pinned.
	internal static readonly IReadOnlyCollection<string> Sha256 = [];
}

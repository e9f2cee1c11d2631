using System;
using System.IO;
using System.Linq;

namespace PdfToolkit;

internal static class ShellLaunch
{
	// Full paths, because the running instance that may receive them has another working directory.
	internal static string[] Arguments(string[] args)
	{
		return args.Where(arg => !string.IsNullOrWhiteSpace(arg)).Select(Path.GetFullPath).ToArray();
	}
}

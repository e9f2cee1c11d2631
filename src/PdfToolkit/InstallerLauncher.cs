using System.Diagnostics;
using System.IO;

namespace PdfToolkit;

internal static class InstallerLauncher
{
    /// <summary>
    /// ShellExecute can return even when UAC declines. Give Windows a bounded moment to
    /// create the process and fail early if the declined prompt returns cancellation.
    /// </summary>
    internal static async Task StartAsync(string path, string log)
    {
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(path),
            Arguments = "/LOG=\"" + log?.Replace("\"", "") + "\""
        };
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Windows did not create the Setup process.");
        // Polls at most 20 times, 100 ms apart, so about two seconds. If Setup is still running
        // after that, it counts as started.
        await ObserveStartupAsync(async () =>
        {
            await Task.Delay(100);
            process.Refresh();
            return process.HasExited ? process.ExitCode : null;
        }, 20);
    }

    internal static async Task ObserveStartupAsync(Func<Task<int?>> status, int attempts)
    {
        for (int i = 0; i < attempts; i++)
        {
            var exit = await status();
            if (exit is not null)
            {
                // A zero exit inside the window counts as success. Any other exit code is reported
                // as a failure to start.
                if (exit != 0) throw new InvalidOperationException($"Windows Setup exited before installation (code {exit}). Check the setup log or retry.");
                return;
            }
        }
    }
}

/*
 * Queues small crash summaries as JSON files in the preferences directory and uploads them later.
 * Capture writes one file per error, and only while both the user preference and the managed
 * policy allow it. FlushAsync posts the oldest queued files and deletes each one once the server's
 * reply means a retry is pointless. The lock stops pruning, writing and clearing from overlapping,
 * and the sending flag lets only one flush run at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PdfToolkit;

static class CrashReports
{
    static readonly object Gate = new();
    static int sending;
    static string QueuePath => Path.Combine(DesktopPreferences.DirectoryPath, "CrashReports");

    internal static object TechnicalPayload(string area, Exception? error)
    {
        const int schema = 1;
        var installation = Guid.NewGuid().ToString("N");
        var build = typeof(CrashReports).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var os = Environment.OSVersion.Version.ToString();
        // Area strings map to four fixed categories: "WebView2 process failed" gives "renderer",
        // and any unlisted area gives "background".
        var category = area.StartsWith("WebView2", StringComparison.Ordinal) ? "renderer" : area == "UI error" ? "ui" : area == "Unhandled process error" ? "process" : "background";
        var exception = error?.GetType().Name ?? "RendererFailure";
        var hresult = error?.HResult ?? 0;
        // Without an exception the payload reports "RendererFailure", HRESULT 0 and no frames.
        var stack = error != null ? new StackTrace(error, false).GetFrames() ?? [] : [];
        // Only frames from this app's namespace are kept, at most eight, as Type.Method names with
        // no file or line data.
        var frames = stack.Select(frame => frame.GetMethod())
            .Where(method => method?.DeclaringType?.Namespace == "PdfToolkit").Take(8)
            .Select(method => method!.DeclaringType!.Name + "." + method.Name).ToArray();
        return new { schema, installation, build, architecture, os, area = category, exception, hresult, frames };
    }

    internal static void Capture(string area, Exception error)
    {
        // Any failure while capturing is swallowed, so this call does not throw back into the
        // error handler that made it.
        try
        {
            if (!DesktopPreferences.Read().CrashReports || !ManagedDesktopPolicy.Read().AllowCrashReports) return;
            lock (Gate)
            {
                Directory.CreateDirectory(QueuePath);
                // Keeps the 19 newest files before adding one, so the queue holds at most 20.
                foreach (var stale in Directory.GetFiles(QueuePath, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Skip(19)) File.Delete(stale);
                var file = Path.Combine(QueuePath, Guid.NewGuid().ToString("N") + ".json");
                AtomicFile.Write(file, JsonSerializer.SerializeToUtf8Bytes(TechnicalPayload(area, error)));
            }
        }
        catch { }
    }

    internal static void Clear()
    {
        try { lock (Gate) if (Directory.Exists(QueuePath)) foreach (var file in Directory.GetFiles(QueuePath, "*.json")) File.Delete(file); } catch { }
    }

    internal static bool DiscardAfterResponse(HttpStatusCode status)
    {
        var code = (int)status;
        // A 2xx reply means the report was delivered, so it is discarded. Other 4xx replies also
        // discard it, while 408, 429, 3xx and 5xx keep it: 503 returns false and 404 returns true.
        return code is >= 200 and < 300 || code is >= 400 and < 500 and not 408 and not 429;
    }

    internal static async Task FlushAsync(CancellationToken cancellation)
    {
        // A second concurrent call returns at once instead of waiting.
        if (Interlocked.Exchange(ref sending, 1) != 0) return;
        try
        {
            if (!DesktopPreferences.Read().CrashReports || !ManagedDesktopPolicy.Read().AllowCrashReports) { Clear(); return; }
            if (!Directory.Exists(QueuePath)) return;
            // Redirects are not followed, so a 3xx reply leaves the file in the queue.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            // At most the five oldest files are tried in each flush.
            foreach (var file in Directory.GetFiles(QueuePath, "*.json").OrderBy(File.GetLastWriteTimeUtc).Take(5))
            {
                cancellation.ThrowIfCancellationRequested();
                // Consent is checked again before each file; if it has been withdrawn, the whole
                // queue is deleted.
                if (!DesktopPreferences.Read().CrashReports || !ManagedDesktopPolicy.Read().AllowCrashReports) { Clear(); break; }
                // Files over 8192 bytes or older than 30 days are dropped without being sent.
                if (new FileInfo(file).Length > 8192 || File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-30)) { File.Delete(file); continue; }
                var body = await File.ReadAllBytesAsync(file, cancellation);
                using var content = new ByteArrayContent(body)
                { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
                using var response = await client.PostAsync(
                    "https://reports.example/api/diagnostics/crash", content, cancellation);
                // Stops at the first reply worth retrying, which leaves that file and the later
                // ones for the next flush.
                if (!DiscardAfterResponse(response.StatusCode)) break;
                File.Delete(file);
            }
        }
        catch { }
        finally { Volatile.Write(ref sending, 0); }
    }
}

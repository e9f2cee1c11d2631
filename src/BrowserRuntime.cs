/*
 * Checks for overrides, then creates the one WebView2 environment that the app's browser controls
 * share. Prepare first runs CheckOverrides, which rejects environment variables and WebView2
 * policy values that add debugging switches or replace the runtime, the user data folder or the
 * browser arguments. It then starts creating the environment in a per-user local data folder and
 * caches the task. Callers share the cached task, and only a faulted task is replaced on the next
 * call, so a failed check or a failed creation can be retried.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.IO;

namespace PdfToolkit;

internal static class BrowserRuntime
{
    /// <summary>
    /// Cached creation task; a faulted task is still returned to the caller that got it, and it is
    /// replaced on the next Prepare.
    /// </summary>
    static Task<CoreWebView2Environment>? pending;
    internal const string ScrollArguments = "--disable-smooth-scrolling";
    /// <summary>
    /// Matches substrings without regard to case, so "--Remote-Debugging-Port=9222" is caught; null
    /// or empty arguments return false.
    /// </summary>
    internal static bool UnsafeArguments(string? args) => !string.IsNullOrEmpty(args) && new[] { "remote-debugging", "auto-open-devtools", "disable-web-security", "disable-site-isolation", "no-sandbox", "load-extension", "disable-features=IsolateOrigins", "host-resolver-rules", "proxy-server", "user-data-dir" }.Any(x => args.Contains(x, StringComparison.OrdinalIgnoreCase));

    internal static void CheckOverrides()
    {
        foreach (var name in new[] { "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_PIPE_FOR_SCRIPT_DEBUGGER", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "WEBVIEW2_USER_DATA_FOLDER" })
        {
            var value = Environment.GetEnvironmentVariable(name);
            // Only the arguments variable is searched for the listed switches; any non-empty value
            // in the other three variables is refused outright.
            if (name == "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS" ? UnsafeArguments(value) : !string.IsNullOrEmpty(value))
                throw new InvalidOperationException("TelroTro cannot start with a WebView2 debugging or runtime override. Remove the override for this application and restart.");
        }
        // Policies are read from both the user and machine hives, each in its 32-bit and 64-bit
        // view, so a value in any of the four places blocks startup.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        using (var root = RegistryKey.OpenBaseKey(hive, view))
        {
            foreach (var name in new[] { "AdditionalBrowserArguments", "BrowserExecutableFolder", "UserDataFolder" })
            using (var policy = root.OpenSubKey(@"Software\Policies\Microsoft\Edge\WebView2\" + name))
            foreach (var appName in new[] { "TelroTro.exe", Environment.ProcessPath ?? "", "*" })
            {
                var policyValue = policy?.GetValue(appName) as string;
                if (name == "AdditionalBrowserArguments" ? UnsafeArguments(policyValue) : !string.IsNullOrEmpty(policyValue))
                    throw new InvalidOperationException("A WebView2 policy enables debugging or replaces this application's runtime/profile. Ask your administrator to remove this override for TelroTro.");
            }
        }
    }

    internal static Task<CoreWebView2Environment> Prepare()
    {
        if (pending != null && !pending.IsFaulted) return pending;
        try
        {
            CheckOverrides();
            // Exclusive access stops other processes from sharing this user data folder; the only
            // extra argument is the scroll switch, which contains none of the listed terms.
            var options = new CoreWebView2EnvironmentOptions { ExclusiveUserDataFolderAccess = true, AdditionalBrowserArguments = ScrollArguments };
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnotoPDF", "WebView2");
            // A null browser folder makes WebView2 use the installed runtime.
            return pending = CoreWebView2Environment.CreateAsync(null, root, options);
        }
        catch (Exception error) { return pending = Task.FromException<CoreWebView2Environment>(error); }
    }
}

/*
 * Hosts the web interface in a WebView2 control and acts as its native side. InitializeAsync
 * starts the browser, locks down its settings and serves the page from the wwwroot folder under a
 * virtual host, while Respond answers requests for PDF bytes. Files given at start or by later
 * launches wait in a queue until the first successful navigation, then OpenDocuments registers
 * each with the transfer and posts an open message. The page sends JSON commands: Message_Received
 * checks their source and licence, RunAsync dispatches them, and each reply carries the caller's
 * id back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace PdfToolkit;

internal sealed class MainWindow : Window
{
	private const string AppHost = "app.pdftoolkit";
	private const string AppOrigin = "https://" + AppHost;
	private readonly WebView2 browser = new();
	private readonly PdfFileTransfer transfer = new();
	private readonly ExportTransfer exports = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
	private readonly ExportDestination destinations = new();
	private readonly CloudFolders cloud = new(DesktopPreferences.DirectoryPath);
	/// <summary>
	/// Files that arrived before the page finished its first load; the NavigationCompleted handler
	/// opens them and then clears this list.
	/// </summary>
	private readonly List<string> waiting = new();
	private CoreWebView2Environment environment;
	/// <summary>
	/// Set once, on the first successful navigation, so later navigations don't open the queue
	/// again.
	/// </summary>
	private bool pageLoaded;

	internal MainWindow(string[] files)
	{
		Title = "TelroTro";
		Width = 1200;
		Height = 800;
		Content = browser;
		waiting.AddRange(files);
		Loaded += async (_, _) => {
			// Crash reports are flushed on a thread-pool task that isn't awaited, so browser
			// start-up doesn't wait for it.
			_ = Task.Run(() => CrashReports.FlushAsync(CancellationToken.None));
			await InitializeAsync();
		};
		Closed += (_, _) => {
			transfer.Dispose();
			exports.Dispose();
			browser.Dispose();
		};
	}

	private async Task InitializeAsync()
	{
		try {
			// If the browser fails to start, the error is recorded and shown, and the window stays
			// without a page.
			environment = await BrowserRuntime.Prepare();
			await browser.EnsureCoreWebView2Async(environment);
		} catch (Exception ex) {
			AppDiagnostics.Record("WebView2 start", ex);
			MessageBox.Show(this, ex.Message, "TelroTro");
			return;
		}
		CoreWebView2 core = browser.CoreWebView2;
		// With host objects off, web messages are the only bridge between the page and native
		// code.
		core.Settings.AreHostObjectsAllowed = false;
		core.Settings.IsWebMessageEnabled = true;
		core.Settings.AreDevToolsEnabled = false;
		core.Settings.IsStatusBarEnabled = false;
		// Deny stops pages of other origins from loading these files from the virtual host.
		core.SetVirtualHostNameToFolderMapping(AppHost, Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Deny);
		// Without this filter WebResourceRequested wouldn't fire for the PDF host, and Respond
		// would never see those requests.
		core.AddWebResourceRequestedFilter("https://" + PdfResourceRequest.Host + "/*", CoreWebView2WebResourceContext.All);
		core.WebResourceRequested += (_, e) => e.Response = Respond(e.Request);
		core.NavigationStarting += (_, e) => {
			// Navigation away from an app page is cancelled in the browser and handed to
			// OpenExternal instead.
			if (!LocalApiSecurity.IsAppPage(e.Uri)) {
				e.Cancel = true;
				OpenExternal(e.Uri);
			}
		};
		core.NewWindowRequested += (_, e) => {
			e.Handled = true;
			OpenExternal(e.Uri);
		};
		core.ProcessFailed += (_, e) => AppDiagnostics.Record("WebView2 " + e.ProcessFailedKind);
		core.WebMessageReceived += Message_Received;
		core.NavigationCompleted += (_, e) => {
			if (e.IsSuccess && !pageLoaded) {
				pageLoaded = true;
				// A copy of the queue is opened; pageLoaded is already true, so OpenDocuments
				// posts these files instead of queueing them again.
				OpenDocuments(waiting.ToArray(), false);
				waiting.Clear();
			}
		};
		core.Navigate(AppOrigin + "/index.html");
	}

	internal void OpenDocuments(string[] files, bool activate)
	{
		// Restores a minimized window first so that Activate actually shows it.
		if (activate) {
			if (WindowState == WindowState.Minimized) {
				WindowState = WindowState.Normal;
			}
			Activate();
		}
		// Before the first load the files only queue; the NavigationCompleted handler opens them
		// later.
		if (!pageLoaded) {
			waiting.AddRange(files);
			return;
		}
		foreach (string file in files) {
			try {
				(string ticket, long length) = transfer.Open(file);
				// The page gets a ticket and a length, not the bytes; it reads the content by
				// ticket from the PDF host, which Respond answers.
				Post(new { type = "open", ticket, length, name = Path.GetFileName(file) });
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
				// A file that can't be read is reported and skipped, and the loop goes on with the
				// remaining files.
				MessageBox.Show(this, Path.GetFileName(file) + ": " + ex.Message, "TelroTro");
			}
		}
	}

	private CoreWebView2WebResourceResponse Respond(CoreWebView2WebResourceRequest request)
	{
		// Every answer, refusals included, carries the CORS header for the app origin.
		string cors = "Access-Control-Allow-Origin: " + AppOrigin;
		string origin = request.Headers.Contains("Origin") ? request.Headers.GetHeader("Origin") : null;
		// A request whose URI, method or origin doesn't parse into a ticket and offset is refused
		// with 403 before any file access.
		if (!PdfResourceRequest.TryParse(request.Uri, request.Method, origin, out string ticket, out long offset)) {
			return environment.CreateWebResourceResponse(null, 403, "Forbidden", cors);
		}
		try {
			// Reads the data for the ticket at the parsed offset; a read failure becomes 404.
			byte[] data = transfer.ReadBinary(ticket, offset).Data;
			return environment.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", "Content-Type: application/pdf\r\n" + cors);
		} catch (IOException) {
			return environment.CreateWebResourceResponse(null, 404, "Not Found", cors);
		}
	}

	private static void OpenExternal(string uri)
	{
		// Only links that pass IsExternalLink reach the shell, and launch errors are swallowed, so
		// a rejected or broken link does nothing.
		if (LocalApiSecurity.IsExternalLink(uri)) {
			try {
				Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
			} catch {
			}
		}
	}

	private void Post(object message)
	{
		browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
	}

	// The page calls {id, command, …}; the answer is {id, result} or {id, error}.
	private async void Message_Received(object sender, CoreWebView2WebMessageReceivedEventArgs e)
	{
		// Messages from any page other than an app page are dropped without a reply.
		if (!LocalApiSecurity.IsAppPage(e.Source)) {
			return;
		}
		// Set before parsing so the catch can still answer; if the JSON or its id is bad, the
		// error reply carries a null id.
		object id = null;
		try {
			using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
			JsonElement message = document.RootElement;
			// Cloned because the document is disposed when the try block ends, and the catch still
			// posts this id.
			id = message.GetProperty("id").Clone();
			string command = message.GetProperty("command").GetString();
			// The licence check runs before dispatch; a refused command throws and is answered as
			// {id, error}.
			NativeLicense.AuthorizeCommand(command);
			object result = await RunAsync(command, message);
			Post(new { id, result });
		} catch (Exception ex) {
			Post(new { id, error = ex.Message });
		}
	}

	private static object LicenseStatus()
	{
		// An offline licence is issued for this installation's id.
		return new { license = NativeLicense.Status(), identity = LicenseDevice.PublicIdentity() };
	}

	private async Task<object> RunAsync(string command, JsonElement message)
	{
		switch (command) {
			// The picked files are not returned; they reach the page as separate open messages, so
			// the result is null.
			case "open": {
				OpenFileDialog dialog = new() { Filter = "PDF documents (*.pdf)|*.pdf", Multiselect = true };
				if (dialog.ShowDialog(this) == true) {
					OpenDocuments(dialog.FileNames, false);
				}
				return null;
			}
			case "print":
				return await PdfPrintWindow.PrintAsync(this, Convert.FromBase64String(message.GetProperty("data").GetString()), message.GetProperty("name").GetString(), environment, message.GetProperty("pages").GetUInt32());
			case "export.choose": {
				string formatId = message.GetProperty("format").GetString();
				// An unknown format id throws, and the licence for the format is required before
				// any dialog appears.
				ExportDestination.Format format = ExportDestination.Formats.FirstOrDefault(item => item.Id == formatId) ?? throw new InvalidDataException("Unknown export format.");
				NativeLicense.Require(format.Id);
				SaveFileDialog dialog = new() { Filter = format.Label + "|*" + format.Extension, FileName = message.GetProperty("name").GetString(), DefaultExt = format.Extension };
				// An optional non-empty provider starts the dialog in the folder stored for that
				// provider.
				if (message.TryGetProperty("provider", out JsonElement provider) && !string.IsNullOrEmpty(provider.GetString())) {
					dialog.InitialDirectory = cloud.Resolve(provider.GetString());
				}
				// Returns a reservation for the chosen path, or null if the dialog is cancelled;
				// export.begin later takes it by token, with the extension of the name it is
				// given.
				return dialog.ShowDialog(this) == true ? destinations.Reserve(dialog.FileName, format.Extension) : null;
			}
			case "export.begin": {
				string name = message.GetProperty("name").GetString();
				// The token from export.choose is consumed here, and the ticket this returns is
				// what append, finish and cancel use.
				return exports.Begin(name, message.GetProperty("size").GetInt64(), destinations.Take(message.GetProperty("token").GetString(), Path.GetExtension(name)));
			}
			case "export.append":
				exports.Append(message.GetProperty("ticket").GetString(), message.GetProperty("offset").GetInt64(), Convert.FromBase64String(message.GetProperty("data").GetString()));
				return null;
			case "export.finish":
				return exports.Finish(message.GetProperty("ticket").GetString());
			case "export.cancel":
				exports.Cancel(message.GetProperty("ticket").GetString());
				return null;
			case "signatures.verify":
				NativeLicense.Require("verify");
				return PdfSignatureVerifier.Verify(Convert.FromBase64String(message.GetProperty("data").GetString()));
			case "clipboard.copy":
				ClipboardText.Copy(message.GetProperty("text").GetString(), message.GetProperty("html").GetString());
				return null;
			case "preferences.read": {
				DesktopPreferences preferences = DesktopPreferences.Read();
				ManagedDesktopPolicy policy = ManagedDesktopPolicy.Read();
				// Along with the raw values, sends the effective settings worked out from managed
				// policy and the user's preferences.
				return new { preferences, policy, externalUpdates = policy.ExternalUpdates, checkAutomatically = policy.CheckAutomatically(preferences), downloadAutomatically = policy.DownloadAutomatically(preferences), allowCrashReports = policy.AllowCrashReports };
			}
			case "preferences.save": {
				bool crashReports = message.GetProperty("crashReports").GetBoolean();
				new DesktopPreferences(message.GetProperty("autoCheckUpdates").GetBoolean(), message.GetProperty("downloadUpdates").GetBoolean(), crashReports).Save();
				// Turning crash reports off also clears any reports already stored.
				if (!crashReports) {
					CrashReports.Clear();
				}
				return null;
			}
			case "cloud.read":
				return new { providers = CloudFolders.Providers, folders = cloud.Read() };
			case "cloud.set": {
				string provider = message.GetProperty("provider").GetString();
				// With clear set to true, the folder is removed without a dialog; a cancelled
				// dialog changes nothing.
				if (message.TryGetProperty("clear", out JsonElement clear) && clear.GetBoolean()) {
					cloud.Set(provider, null);
				} else {
					OpenFolderDialog dialog = new() { Title = "Choose the synced folder" };
					if (dialog.ShowDialog(this) == true) {
						cloud.Set(provider, dialog.FolderName);
					}
				}
				return null;
			}
			case "reader.status": {
				(string application, string executable) = DefaultPdfReader.GetCurrentApplication();
				return new { isDefault = DefaultPdfReader.GetStatus(), application, executable };
			}
			case "reader.set":
				return DefaultPdfReader.MakeDefault(new WindowInteropHelper(this).Handle);
			case "fonts.list":
				return OfficeFonts.Available();
			case "account.signin": {
				// The address fragment is 32 random bytes written as 64 lowercase hex characters,
				// new for each sign-in; the modal dialog blocks until it closes.
				AccountSignInWindow window = new("https://telrotro.com/authorize.html#" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()) { Owner = this };
				window.ShowDialog();
				return null;
			}
			case "license.status":
				return LicenseStatus();
			case "license.import": {
				OpenFileDialog dialog = new() { Filter = "Licence files (*.lic;*.txt)|*.lic;*.txt|All files (*.*)|*.*" };
				if (dialog.ShowDialog(this) == true) {
					string token = File.ReadAllText(dialog.FileName).Trim();
					// The token is checked against the public key and this installation's id
					// before it is stored; a failing check throws, so nothing is stored.
					LicenseClock.AcceptOffline(token, NativeLicense.PublicKey, LicenseDevice.InstallationId());
					NativeLicense.Store(token);
				}
				// The status is returned whether or not a file was picked.
				return LicenseStatus();
			}
			default:
				// Becomes an error reply through Message_Received.
				throw new InvalidOperationException("Unknown command: " + command);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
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
	private readonly List<string> waiting = new();
	private CoreWebView2Environment environment;
	private bool pageLoaded;

	internal MainWindow(string[] files)
	{
		Title = "TelroTro";
		Width = 1200;
		Height = 800;
		Content = browser;
		waiting.AddRange(files);
		Loaded += async (_, _) => await InitializeAsync();
		Closed += (_, _) => {
			transfer.Dispose();
			browser.Dispose();
		};
	}

	private async Task InitializeAsync()
	{
		try {
			environment = await BrowserRuntime.Prepare();
			await browser.EnsureCoreWebView2Async(environment);
		} catch (Exception ex) {
			AppDiagnostics.Record("WebView2 start", ex);
			MessageBox.Show(this, ex.Message, "TelroTro");
			return;
		}
		CoreWebView2 core = browser.CoreWebView2;
		core.Settings.AreHostObjectsAllowed = false;
		core.Settings.IsWebMessageEnabled = true;
		core.Settings.AreDevToolsEnabled = false;
		core.Settings.IsStatusBarEnabled = false;
		core.SetVirtualHostNameToFolderMapping(AppHost, Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Deny);
		core.AddWebResourceRequestedFilter("https://" + PdfResourceRequest.Host + "/*", CoreWebView2WebResourceContext.All);
		core.WebResourceRequested += (_, e) => e.Response = Respond(e.Request);
		core.NavigationStarting += (_, e) => {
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
				OpenDocuments(waiting.ToArray(), false);
				waiting.Clear();
			}
		};
		core.Navigate(AppOrigin + "/index.html");
	}

	internal void OpenDocuments(string[] files, bool activate)
	{
		if (activate) {
			if (WindowState == WindowState.Minimized) {
				WindowState = WindowState.Normal;
			}
			Activate();
		}
		if (!pageLoaded) {
			waiting.AddRange(files);
			return;
		}
		foreach (string file in files) {
			try {
				(string ticket, long length) = transfer.Open(file);
				Post(new { type = "open", ticket, length, name = Path.GetFileName(file) });
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
				MessageBox.Show(this, Path.GetFileName(file) + ": " + ex.Message, "TelroTro");
			}
		}
	}

	private CoreWebView2WebResourceResponse Respond(CoreWebView2WebResourceRequest request)
	{
		string cors = "Access-Control-Allow-Origin: " + AppOrigin;
		string origin = request.Headers.Contains("Origin") ? request.Headers.GetHeader("Origin") : null;
		if (!PdfResourceRequest.TryParse(request.Uri, request.Method, origin, out string ticket, out long offset)) {
			return environment.CreateWebResourceResponse(null, 403, "Forbidden", cors);
		}
		try {
			byte[] data = transfer.ReadBinary(ticket, offset).Data;
			return environment.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", "Content-Type: application/pdf\r\n" + cors);
		} catch (IOException) {
			return environment.CreateWebResourceResponse(null, 404, "Not Found", cors);
		}
	}

	private static void OpenExternal(string uri)
	{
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
		if (!LocalApiSecurity.IsAppPage(e.Source)) {
			return;
		}
		object id = null;
		try {
			using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
			JsonElement message = document.RootElement;
			id = message.GetProperty("id").Clone();
			string command = message.GetProperty("command").GetString();
			NativeLicense.AuthorizeCommand(command);
			object result = await RunAsync(command, message);
			Post(new { id, result });
		} catch (Exception ex) {
			Post(new { id, error = ex.Message });
		}
	}

	private async Task<object> RunAsync(string command, JsonElement message)
	{
		switch (command) {
			case "open": {
				OpenFileDialog dialog = new() { Filter = "PDF documents (*.pdf)|*.pdf", Multiselect = true };
				if (dialog.ShowDialog(this) == true) {
					OpenDocuments(dialog.FileNames, false);
				}
				return null;
			}
			default:
				throw new InvalidOperationException("Unknown command: " + command);
		}
	}
}

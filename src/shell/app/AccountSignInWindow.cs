/*
 * Hosts an embedded WebView2 sign-in page that is locked to one exact https host and one authorize
 * path. The constructor checks the address and builds the layout, and Loaded starts
 * InitializeAsync. InitializeAsync restricts the browser and attaches navigation filters before
 * the first navigation. Retry either reloads the page or runs initialization again. The disposed
 * flag is set when the window closes, so pending initialization can stop after each await.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfToolkit;

internal sealed class AccountSignInWindow : Window
{
	private readonly WebView2 browser;
	private readonly TextBlock status;
	private readonly Uri address;
	/// <summary>
	/// Checked after each await in InitializeAsync, because the browser may already be disposed
	/// when an await resumes.
	/// </summary>
	private bool disposed;

	internal bool NotifyCancellation { get; set; }

	internal AccountSignInWindow(string value)
	{
		// Checked before any control exists, so a bad address throws from the constructor rather
		// than opening an empty window.
		address = AuthorizeAddress(value);
		Title = "Sign in · TelroTro";
		Width = 520;
		Height = 720;
		browser = new WebView2();
		status = new TextBlock { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
		Button retry = new() { Content = "Retry", Margin = new Thickness(4), Padding = new Thickness(12, 2, 12, 2) };
		retry.Click += Retry_Click;
		Button close = new() { Content = "Close", Margin = new Thickness(4), Padding = new Thickness(12, 2, 12, 2) };
		close.Click += Close_Click;
		DockPanel footer = new();
		DockPanel.SetDock(close, Dock.Right);
		DockPanel.SetDock(retry, Dock.Right);
		// DockPanel fills its last child, so Close is added first to sit rightmost and the status
		// text, added last, takes the remaining width.
		footer.Children.Add(close);
		footer.Children.Add(retry);
		footer.Children.Add(status);
		DockPanel root = new();
		DockPanel.SetDock(footer, Dock.Bottom);
		root.Children.Add(footer);
		root.Children.Add(browser);
		Content = root;
		Closed += Window_Closed;
		Loaded += async (_, _) => await InitializeAsync();
	}

	internal static bool IsAccountAddress(string value)
	{
		// Accepts only absolute https addresses on the single allowed host, on the default port
		// 443 and without user info; the same host with :8443 or with a "user@" prefix is
		// rejected.
		return Uri.TryCreate(value, UriKind.Absolute, out Uri url) && url.Scheme == "https" && url.Host == "telrotro.com" && url.IsDefaultPort && url.UserInfo.Length == 0;
	}

	internal static Uri AuthorizeAddress(string value)
	{
		if (!IsAccountAddress(value)) {
			throw new InvalidOperationException("Invalid sign-in address.");
		}
		Uri url = new(value);
		// Needs exactly /authorize.html, no query, and '#' plus 64 lowercase hex characters; \A
		// and \z anchor the whole fragment, so 63 characters, uppercase hex or a trailing newline
		// all fail.
		if (url.AbsolutePath != "/authorize.html" || url.Query.Length != 0 || !Regex.IsMatch(url.Fragment, "\\A#[a-f0-9]{64}\\z")) {
			throw new InvalidOperationException("Invalid sign-in address.");
		}
		return url;
	}

	private async Task InitializeAsync()
	{
		try {
			CoreWebView2Environment environment = await BrowserRuntime.Prepare();
			if (disposed) {
				return;
			}
			await browser.EnsureCoreWebView2Async(environment);
			if (disposed) {
				return;
			}
			CoreWebView2 core = browser.CoreWebView2;
			// Turns off the host-object and web-message bridges, developer tools, menus, browser
			// shortcut keys and saved passwords or form data for this view.
			core.Settings.AreHostObjectsAllowed = false;
			core.Settings.IsWebMessageEnabled = false;
			core.Settings.AreDevToolsEnabled = false;
			core.Settings.AreDefaultContextMenusEnabled = false;
			core.Settings.AreBrowserAcceleratorKeysEnabled = false;
			core.Settings.IsStatusBarEnabled = false;
			core.Settings.IsPasswordAutosaveEnabled = false;
			core.Settings.IsGeneralAutofillEnabled = false;
			// Cookies are cleared before the first navigation, so each window starts without a
			// session from an earlier sign-in.
			core.CookieManager.DeleteAllCookies();
			core.NavigationStarting += (_, e) => {
				if (!IsAccountAddress(e.Uri)) {
					e.Cancel = true;
					status.Text = "For your security, sign in only at telrotro.com.";
				}
			};
			core.FrameNavigationStarting += (_, e) => {
				// Frames follow the same rule, except that about:blank is allowed, and they are
				// cancelled without a status message.
				if (!IsAccountAddress(e.Uri) && e.Uri != "about:blank") {
					e.Cancel = true;
				}
			};
			core.NewWindowRequested += (_, e) => {
				// Always marked handled, so no popup window opens; an allowed address goes to the
				// default browser instead, and launch errors are ignored.
				e.Handled = true;
				if (IsAccountAddress(e.Uri)) {
					try {
						Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
					} catch {
					}
				}
			};
			// Downloads, permission requests and certificate errors are all refused without asking
			// the user.
			core.DownloadStarting += (_, e) => e.Cancel = true;
			core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
			core.ServerCertificateErrorDetected += (_, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
			core.NavigationCompleted += (_, e) => status.Text = e.IsSuccess
				? "Secure account sign in · telrotro.com"
				: "Unable to connect. Check your internet connection, close this window and try again.";
			core.Navigate(address.AbsoluteUri);
		} catch (Exception) {
			if (!disposed) {
				status.Text = "The sign-in window could not start. Close it and try again from License Key.";
			}
		}
	}

	private void Close_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private async void Retry_Click(object sender, RoutedEventArgs e)
	{
		// A running browser only reloads the sign-in address; a null CoreWebView2 means
		// initialization never finished, so it runs again.
		if (browser.CoreWebView2 != null) {
			browser.CoreWebView2.Navigate(address.AbsoluteUri);
			return;
		}
		await InitializeAsync();
	}

	private void Window_Closed(object sender, EventArgs e)
	{
		// Set first, so an initialization that is still awaiting returns instead of using the
		// disposed browser.
		disposed = true;
		try {
			// A failure while clearing cookies must not stop the browser from being disposed.
			browser.CoreWebView2?.CookieManager.DeleteAllCookies();
		} catch {
		}
		browser.Dispose();
	}
}

/*
 * Starts the application as a single instance for each user, session and edition. It first
 * installs logging for unhandled errors. If it cannot take the lock, it forwards the command-line
 * documents to the running instance; otherwise it listens for documents forwarded later. Those
 * wait until the main window exists and are then opened on the UI thread. AppDiagnostics appends
 * short error lines to a size-limited log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace PdfToolkit;

public partial class App : Application
{
	private SingleInstance instance;

	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		AppDomain.CurrentDomain.UnhandledException += (_, args) => AppDiagnostics.Record("Unhandled process error", args.ExceptionObject as Exception);
		TaskScheduler.UnobservedTaskException += (_, args) => { AppDiagnostics.Record("Background task error", args.Exception); args.SetObserved(); };
		// A UI error is logged, marked handled and reported to the user, and then the process ends
		// with exit code 1.
		DispatcherUnhandledException += (_, args) => {
			AppDiagnostics.Record("UI error", args.Exception);
			args.Handled = true;
			MessageBox.Show("TelroTro encountered an unexpected error. Saved recovery drafts are retained. Restart the application to recover your last saved draft.", "TelroTro");
			Shutdown(1);
		};
		string edition = "standard";
		instance = new SingleInstance(Environment.UserDomainName + "\\" + Environment.UserName + ":" + Process.GetCurrentProcess().SessionId + ":" + edition);
		string[] files = ShellLaunch.Arguments(e.Args);
		bool acquired = instance.TryAcquire();
		if (!acquired && await instance.ForwardAsync(files, 30000, ex => AppDiagnostics.Record("Document forwarding", ex), true)) {
			Shutdown();
			return;
		}
		// Forwarding failed, so the lock is tried once more in case the other instance has just
		// exited.
		if (!acquired && !instance.TryAcquire()) {
			MessageBox.Show("TelroTro is still starting or closing. Please try opening the file again.", "TelroTro");
			Shutdown();
			return;
		}
		// Continuations run asynchronously, so SetResult does not run queued forwarding work
		// inline on the startup path.
		TaskCompletionSource<MainWindow> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
		instance.ListenAsync(async forwarded => {
			MainWindow target = await ready.Task;
			await Dispatcher.InvokeAsync(() => target.OpenDocuments(forwarded, true));
		}, ex => AppDiagnostics.Record("Document opening queue", ex));
		BrowserRuntime.Prepare();
		MainWindow window = new(files);
		MainWindow = window;
		// Completed before Show and after MainWindow is set; documents forwarded earlier have been
		// waiting on this task.
		ready.SetResult(window);
		window.Show();
	}

	protected override void OnExit(ExitEventArgs e)
	{
		instance?.Dispose();
		base.OnExit(e);
	}
}

internal static class AppDiagnostics
{
	private static readonly object Gate = new();

	internal static void Record(string context, Exception ex = null)
	{
		// Crash capture runs only with an exception or a context starting with "WebView2"; the log
		// line is written in every case.
		if (ex != null || context.StartsWith("WebView2", StringComparison.Ordinal)) {
			CrashReports.Capture(context, ex);
		}
		try {
			lock (Gate) {
				string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnotoPDF", "Logs");
				Directory.CreateDirectory(folder);
				string file = Path.Combine(folder, "application.log");
				// Above 1 MiB (1048576 bytes) the log moves to application.log.1, replacing the
				// older copy, so at most two files remain.
				if (File.Exists(file) && new FileInfo(file).Length > 1048576) { File.Move(file, file + ".1", true); }
				// Each line holds a UTC round-trip timestamp, the context, and the exception type
				// name and HResult; these last two are empty without an exception, and no message
				// text is written.
				File.AppendAllText(file, DateTimeOffset.UtcNow.ToString("O") + " " + context + " " + ex?.GetType().Name + " " + ex?.HResult + Environment.NewLine);
			}
		} catch {
			// Diagnostics must never change user-visible document behaviour or create a secondary failure.
		}
	}
}

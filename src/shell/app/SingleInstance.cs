/*
 * The process that holds the mutex calls TryAcquire and then ListenAsync, which serves forwarded
 * file lists until Dispose cancels it. A launch that can't acquire the mutex calls ForwardAsync
 * instead, which writes its files as one JSON line and, if asked, waits for the line "opened".
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PdfToolkit;

// One running window per user session: a named mutex marks it, a named pipe hands it the files of later launches.
internal sealed class SingleInstance : IDisposable
{
	private readonly Mutex mutex;
	private readonly string pipeName;
	private readonly CancellationTokenSource stopping = new();
	private bool owned;

	internal SingleInstance(string key)
	{
		// The key holds characters that a mutex name can't, so both names come from its hash.
		string name = "TelroTro-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
		mutex = new Mutex(false, name);
		pipeName = name + "-open";
	}

	internal bool TryAcquire()
	{
		if (owned) {
			return true;
		}
		try {
			// A zero wait returns false at once if another process holds the mutex.
			owned = mutex.WaitOne(0);
		} catch (AbandonedMutexException) {
			// The previous holder ended without releasing the mutex, so ownership passes to this
			// thread anyway.
			owned = true;
		}
		return owned;
	}

	internal async Task<bool> ForwardAsync(string[] files, int timeoutMilliseconds, Action<Exception> failed, bool acknowledged)
	{
		try {
			using CancellationTokenSource timeout = new(timeoutMilliseconds);
			using NamedPipeClientStream client = new(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
			// One timeout covers connecting, flushing and reading the acknowledgement.
			await client.ConnectAsync(timeout.Token);
			using StreamReader reader = new(client, Encoding.UTF8, false, 1024, true);
			using StreamWriter writer = new(client, new UTF8Encoding(false), 1024, true);
			await writer.WriteLineAsync(JsonSerializer.Serialize(files));
			await writer.FlushAsync(timeout.Token);
			// Any reply other than "opened", including a pipe that closes without one, counts as
			// failure and is reported through failed.
			if (acknowledged && await reader.ReadLineAsync(timeout.Token) != "opened") {
				throw new IOException("The running TelroTro did not take the files.");
			}
			return true;
		} catch (Exception ex) {
			failed(ex);
			return false;
		}
	}

	internal async Task ListenAsync(Func<string[], Task> open, Action<Exception> failed)
	{
		while (!stopping.IsCancellationRequested) {
			try {
				using NamedPipeServerStream server = new(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
				await server.WaitForConnectionAsync(stopping.Token);
				using StreamReader reader = new(server, Encoding.UTF8, false, 1024, true);
				using StreamWriter writer = new(server, new UTF8Encoding(false), 1024, true);
				// A client that disconnects without sending a line yields null, which throws; the
				// error is reported and the loop waits for the next client.
				string[] files = JsonSerializer.Deserialize<string[]>(await reader.ReadLineAsync(stopping.Token) ?? "null") ?? throw new InvalidDataException("No files were forwarded.");
				await open(files);
				// The acknowledgement is written only after open has finished.
				await writer.WriteLineAsync("opened");
				await writer.FlushAsync(stopping.Token);
			} catch (OperationCanceledException) when (stopping.IsCancellationRequested) {
				return;
			} catch (Exception ex) {
				failed(ex);
			}
		}
	}

	public void Dispose()
	{
		stopping.Cancel();
		if (owned) {
			owned = false;
			try {
				// ReleaseMutex throws ApplicationException when the calling thread doesn't own the
				// mutex; that exception is ignored.
				mutex.ReleaseMutex();
			} catch (ApplicationException) {
			}
		}
		mutex.Dispose();
	}
}

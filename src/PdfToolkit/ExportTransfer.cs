/*
 * Two classes manage export files on disk. ExportTransfer writes an upload in chunks to a hidden
 * ".partial" file next to the target, under a random hex ticket. On Finish it moves that file into
 * place, but refuses to overwrite a destination whose length or write time changed since Begin.
 * ExportDestination holds a chosen save path under a token for one hour and, when the token is
 * taken, checks that the extension matches and the file is unchanged. Each class allows at most
 * four live entries, and a transfer runs Begin, then in-order Append calls, then Finish or Cancel.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PdfToolkit;

internal sealed class ExportTransfer(string directory) : IDisposable
{
	private readonly Dictionary<string, Job> jobs = new();
	private readonly object gate = new();

	internal string Begin(string name, long size, string? selectedPath = null)
	{
		lock (gate)
		{
			// Size must be 0 to 629145600 bytes (600 × 1024 × 1024).
			if (size is < 0 or > 629145600 || jobs.Count >= 4) throw new InvalidDataException("Export size or concurrent export limit exceeded.");
			// Turning backslashes into slashes lets GetFileName strip directories on any platform,
			// so "a\b\r.pdf" becomes "r.pdf".
			var safe = Path.GetFileName(name.Replace('\\', '/'));
			safe = Regex.Replace(safe, "[<>:\"/\\\\|?*\\x00-\\x1f]", "_").Trim().TrimEnd('.');
			if (safe.Length > 180) safe = safe[..150] + Path.GetExtension(safe);
			if (!new[] { ".pdf", ".docx", ".xlsx", ".pptx", ".txt", ".html", ".epub", ".md", ".csv", ".json", ".zip", ".png", ".jpg", ".jpeg", ".svg", ".xml" }.Contains(Path.GetExtension(safe).ToLowerInvariant()))
				throw new InvalidDataException("Unsupported export file type.");
			// Reserved device stems get a prefix, so "nul.pdf" becomes "Export-nul.pdf".
			if (Regex.IsMatch(Path.GetFileNameWithoutExtension(safe), "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase)) safe = "Export-" + safe;
			Directory.CreateDirectory(directory);
			var target = Path.Combine(directory, safe);
			var stem = Path.GetFileNameWithoutExtension(safe);
			var suffix = Path.GetExtension(safe);
			// The loop tries "report.pdf", then "report (1).pdf", "report (2).pdf", and so on,
			// until neither an existing file nor a pending job uses the name.
			for (var i = 1; File.Exists(target) || jobs.Values.Any(j => j.Target == target); target = Path.Combine(directory, $"{stem} ({i++}){suffix}"))
			{
			}
			// A selected path replaces the generated name. It must keep the sanitized extension,
			// and no other job may be targeting it.
			if (selectedPath is not null)
			{
				target = Path.GetFullPath(selectedPath);
				if (!string.Equals(Path.GetExtension(target), suffix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The file extension must match the export format.");
				if (jobs.Values.Any(j => string.Equals(j.Target, target, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Another export is saving this file.");
			}
			// The target's current length and write time are recorded here so Finish can detect
			// changes made during the transfer.
			var previous = new FileInfo(target);
			var length = previous.Exists ? previous.Length : (long?)null;
			var write = previous.Exists ? previous.LastWriteTimeUtc : default(DateTime);
			var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
			// The temp file sits in the target's directory, so the final move stays on the same
			// volume.
			var temp = Path.Combine(Path.GetDirectoryName(target)!, ".beltetor-export-" + ticket + ".partial");
			// CreateNew throws if a file with the temp name already exists.
			jobs.Add(ticket, new(temp, target, size, new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536), length, write));
			return ticket;
		}
	}

	internal void Append(string ticket, long offset, byte[] bytes)
	{
		lock (gate)
		{
			var job = Get(ticket);
			// Each chunk holds 1 byte to 1 MiB, must start at the stream's current position, and
			// must not run past Size. For a 3 MiB export, the offsets are 0, 1048576 and 2097152.
			if (bytes.Length is < 1 or > 1024 * 1024 || offset != job.Stream.Position || offset + bytes.Length > job.Size) throw new InvalidDataException("Export chunk is incomplete or out of order.");
			job.Stream.Write(bytes);
		}
	}

	internal string Finish(string ticket)
	{
		lock (gate)
		{
			var job = Get(ticket);
			if (job.Stream.Position != job.Size) throw new InvalidDataException("Export was not fully transferred.");
			job.Stream.Flush(true);
			job.Stream.Dispose();
			try
			{
				// A target that existed at Begin is overwritten only if unchanged. Otherwise a
				// plain move is used, which fails if a file has appeared at the target in the
				// meantime.
				if (job.PreviousLength is { } expected)
				{
					var current = new FileInfo(job.Target);
					if (!current.Exists || current.Length != expected || current.LastWriteTimeUtc != job.PreviousWrite) throw new IOException("The destination changed while saving. Choose Save As again.");
					File.Move(job.Temp, job.Target, true);
				}
				else File.Move(job.Temp, job.Target);
				jobs.Remove(ticket);
				return job.Target;
			}
			catch
			{
				// On any failure the ticket is dropped and the partial file deleted, so a failed
				// Finish cannot be retried.
				jobs.Remove(ticket);
				File.Delete(job.Temp);
				throw;
			}
		}
	}

	private Job Get(string ticket)
	{
		if (!jobs.TryGetValue(ticket, out var job)) throw new InvalidDataException("Export session expired. Export the document again.");
		return job;
	}

	internal void Cancel(string ticket)
	{
		lock (gate)
		{
			if (jobs.Remove(ticket, out var job))
			{
				job.Stream.Dispose();
				File.Delete(job.Temp);
			}
		}
	}

	public void Dispose()
	{
		lock (gate)
		{
			// The keys are copied first because Cancel removes entries. The nested lock inside
			// Cancel re-enters on the same thread.
			foreach (var ticket in jobs.Keys.ToArray()) Cancel(ticket);
		}
	}

	private sealed record Job(string Temp, string Target, long Size, FileStream Stream, long? PreviousLength, DateTime PreviousWrite);
}

internal sealed class ExportDestination
{
	internal sealed record Format(string Id, string Label, string Extension);

	internal static readonly Format[] Formats = [
		new("pdf", "PDF document (*.pdf)", ".pdf"), new("pdfa", "PDF/A-2b visual archive (*.pdf)", ".pdf"),
		new("p2word", "Word document (*.docx)", ".docx"), new("p2excel", "Excel workbook (*.xlsx)", ".xlsx"),
		new("p2ppt", "PowerPoint presentation (*.pptx)", ".pptx"), new("p2jpg", "JPEG image - current page (*.jpg)", ".jpg"),
		new("p2png", "PNG image - current page (*.png)", ".png"), new("p2txt", "Text document (*.txt)", ".txt"),
		new("p2html", "Web page (*.html)", ".html"), new("p2epub", "EPUB ebook (*.epub)", ".epub"), new("p2md", "Markdown (*.md)", ".md")
	];

	private sealed record Choice(string Path, string Extension, DateTime Expires, long? Length, DateTime Write);
	private readonly Dictionary<string, Choice> choices = [];

	internal string Reserve(string path, string extension)
	{
		// Expired reservations are purged before the limit of four is checked.
		foreach (var expired in choices.Where(x => x.Value.Expires < DateTime.UtcNow).Select(x => x.Key).ToArray()) choices.Remove(expired);
		if (choices.Count >= 4) throw new IOException("Finish or cancel another export first.");
		if (!string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase)) throw new IOException("The file extension must match the selected file type.");
		var info = new FileInfo(path);
		var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
		choices.Add(token, new(path, extension, DateTime.UtcNow.AddHours(1), info.Exists ? info.Length : null, info.Exists ? info.LastWriteTimeUtc : default));
		return token;
	}

	internal string Take(string token, string extension)
	{
		// The token is removed before the other checks, so it works only once, even when a check
		// fails.
		if (!choices.Remove(token, out var choice) || choice.Expires < DateTime.UtcNow) throw new IOException("Save destination expired. Choose Save As again.");
		if (!string.Equals(choice.Extension, extension, StringComparison.OrdinalIgnoreCase)) throw new IOException("Export format does not match the selected file type.");
		var info = new FileInfo(choice.Path);
		// Whether the file exists must match what Reserve saw, and an existing file must keep the
		// same length and write time.
		if (info.Exists != (choice.Length is not null) || (info.Exists && (info.Length != choice.Length || info.LastWriteTimeUtc != choice.Write))) throw new IOException("The destination changed during conversion. Choose Save As again.");
		return choice.Path;
	}

	internal void Cancel(string token)
	{
		choices.Remove(token);
	}
}

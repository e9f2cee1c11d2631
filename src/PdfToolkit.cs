/*
 * Streams large PDF files to a caller in fixed chunks under random hex tickets, prints a PDF
 * through a hidden WebView2 page, parses resource URLs that carry a ticket and offset, and checks
 * embedded CMS signatures. Open validates a file and returns a ticket and length. The caller then
 * asks ReadBinary, or Read for base64, for consecutive offsets starting at 0, and the lease ends
 * on the last chunk or on Release or Dispose. TryParse turns a /__pdf/{ticket}/{offset} URL into
 * the pair ReadBinary expects. PrintAsync builds and checks a print ticket, then a small window
 * loads a temporary copy of the PDF and maps that ticket onto WebView2 print settings.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfToolkit;

/// <summary>
/// Holds open read-only streams keyed by ticket. Every access to the dictionary and the streams
/// happens under gate, so reads from different threads run one at a time.
/// </summary>
internal sealed class PdfFileTransfer : IDisposable
{
    /// <summary>
    /// 500 MiB, which is 524,288,000 bytes. TryParse also uses it to bound the offsets it accepts.
    /// </summary>
    internal const long MaximumBytes = 500 * 1024 * 1024;
    /// <summary>
    /// Used both as the FileStream buffer size and as the largest chunk returned per read; a 10 MiB
    /// file is returned as 4, 4 and 2 MiB.
    /// </summary>
    internal const int ChunkBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Created is a UTC time that Open compares against a one-hour limit when sweeping old leases.
    /// </summary>
    private sealed record Lease(FileStream Stream, DateTime Created);
    private readonly Dictionary<string, Lease> leases = new();
    private readonly object gate = new();

    /// <summary>
    /// Sweeps leases older than an hour, then caps open leases at 32 before opening the file. The
    /// "%PDF-" marker may appear anywhere in the first 1024 bytes, not only at offset 0. On any
    /// failure the stream is disposed before rethrowing, so a rejected file keeps no handle open.
    /// The ticket is 24 random bytes written as 48 uppercase hex characters.
    /// </summary>
    internal (string Ticket, long Length) Open(string path)
    {
        lock (gate)
        {
            // ToArray copies the keys first because Release removes entries from the dictionary
            // being enumerated. Release takes gate again, which works because Monitor locks are
            // reentrant.
            foreach (var expired in leases.Where(x => DateTime.UtcNow - x.Value.Created > TimeSpan.FromHours(1)).Select(x => x.Key).ToArray()) Release(expired);
            if (leases.Count >= 32) throw new IOException("Too many PDFs are waiting to open. Wait for the current files to finish.");
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes, FileOptions.SequentialScan);
            try
            {
                if (stream.Length > MaximumBytes) throw new IOException("PDFs up to 500 MB are supported. Split this document before opening it.");
                // A file under 1024 bytes is read whole, and an empty file gives an empty buffer
                // that fails the header check.
                var header = new byte[Math.Min(1024, stream.Length)];
                stream.ReadExactly(header);
                if (!Encoding.ASCII.GetString(header).Contains("%PDF-", StringComparison.Ordinal)) throw new IOException("This file does not contain a valid PDF header.");
                // Rewinding is required because ReadBinary only accepts an offset equal to the
                // stream's current position.
                stream.Position = 0;
                // ToHexString produces uppercase digits, which matches the A–F check in TryParse.
                var ticket = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
                leases.Add(ticket, new Lease(stream, DateTime.UtcNow));
                return (ticket, stream.Length);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Base64 grows each chunk by a third, so a full 4 MiB chunk becomes about 5.6 million
    /// characters.
    /// </summary>
    internal (string Data, long Offset, bool Done) Read(string ticket, long offset)
    {
        var result = ReadBinary(ticket, offset);
        return (Convert.ToBase64String(result.Data), result.Offset, result.Done);
    }

    /// <summary>
    /// Reads must be strictly sequential: the caller passes the previous offset plus the previous
    /// data length, and the returned Offset echoes the input. The count is the smaller of the chunk
    /// size and the bytes left, so a 10 MiB file read at offset 8 MiB returns 2 MiB with Done set.
    /// After Done the ticket is removed, and any further read fails with the expired message.
    /// </summary>
    internal (byte[] Data, long Offset, bool Done) ReadBinary(string ticket, long offset)
    {
        lock (gate)
        {
            // One message covers tickets that expired, finished, were released or were never
            // issued.
            if (!leases.TryGetValue(ticket, out var lease)) throw new IOException("The PDF transfer expired. Open the file again.");
            var stream = lease.Stream;
            if (offset != stream.Position) throw new IOException("PDF transfer position is invalid.");
            // The cast cannot overflow because the minimum is at most ChunkBytes.
            var count = (int)Math.Min(ChunkBytes, stream.Length - offset);
            var data = new byte[count];
            stream.ReadExactly(data);
            var done = stream.Position == stream.Length;
            if (done) Release(ticket);
            return (data, offset, done);
        }
    }

    /// <summary>
    /// Unknown tickets are ignored, so calling Release twice is harmless. Open and ReadBinary call
    /// it while already holding gate.
    /// </summary>
    internal void Release(string ticket)
    {
        lock (gate) if (leases.Remove(ticket, out var lease)) lease.Stream.Dispose();
    }

    public void Dispose()
    {
        lock (gate)
        {
            foreach (var lease in leases.Values) lease.Stream.Dispose();
            leases.Clear();
        }
    }
}

/// <summary>
/// Hosts a WebView2 that loads a temporary PDF and submits it to a printer. completion carries the
/// outcome back to PrintAsync, and because only the first TrySet call takes effect, the false set
/// on close applies only when nothing finished first.
/// </summary>
internal sealed class PdfPrintWindow : Window
{
    private readonly WebView2 viewer = new();
    private readonly TaskCompletionSource<bool> completion = new();
    private readonly string file;
    /// <summary>
    /// True while the print job is being submitted. The Closing handler refuses to close during
    /// that time.
    /// </summary>
    private bool submitting;

    /// <summary>
    /// A named printer must match a local or connected queue by full name, ignoring case, or the
    /// method throws. Direct mode with no name falls back to the default queue. Direct mode checks
    /// the ticket against the printer's capabilities and skips the dialog. Otherwise the dialog
    /// opens with the ticket preset, and cancelling it returns false. The task is true only when
    /// WebView2 reports success, and errors from the window surface as exceptions.
    /// </summary>
    public static async Task<bool> PrintAsync(Window owner, byte[] bytes, string name, CoreWebView2Environment environment, uint pages, int copies = 1, bool landscape = false, string paper = "A4", string? printer = null, bool direct = false, string color = "color", string duplex = "simplex", bool collate = true)
    {
        var dialog = new System.Windows.Controls.PrintDialog { UserPageRangeEnabled = true, MinPage = 1, MaxPage = Math.Max(1, pages) };
        using var server = new System.Printing.LocalPrintServer();
        using var queues = server.GetPrintQueues([System.Printing.EnumeratedPrintQueueTypes.Local, System.Printing.EnumeratedPrintQueueTypes.Connections]);
        if (!string.IsNullOrWhiteSpace(printer))
        {
            dialog.PrintQueue = queues.FirstOrDefault(q => string.Equals(q.FullName, printer, StringComparison.OrdinalIgnoreCase)) ?? throw new IOException("The selected printer is no longer installed. Select another printer and try again.");
            // This default ticket is replaced by the CreateTicket result in both branches below.
            dialog.PrintTicket = dialog.PrintQueue.DefaultPrintTicket;
        }
        if (direct && dialog.PrintQueue is null) try { dialog.PrintQueue = System.Printing.LocalPrintServer.GetDefaultPrintQueue(); }
            catch (System.Printing.PrintSystemException) { throw new IOException("No default printer is available. Install or select a Windows printer first."); }
        var ticket = CreateTicket(copies, landscape, paper, color, duplex, collate);
        // PrintQueue was set by one of the two branches above, or one of them threw.
        if (direct) { ValidateTicket(dialog.PrintQueue!.GetPrintCapabilities(), ticket); dialog.PrintTicket = ticket; }
        else { dialog.PrintTicket = ticket; if (!dialog.ShowDialog().GetValueOrDefault()) return false; }
        var window = new PdfPrintWindow(owner, bytes, name, environment, dialog);
        window.Show();
        return await window.completion.Task;
    }

    /// <summary>
    /// Adjusts the ticket to fit the printer, changing it in place. Paper matches when both sides
    /// are within 2 units of 1/96 inch (about 0.5 mm). The ticket keeps its own dimensions but
    /// takes the printer's size name. The size check is skipped when the printer lists no sizes.
    /// One-sided printing is accepted without a check.
    /// </summary>
    internal static void ValidateTicket(System.Printing.PrintCapabilities capabilities, System.Printing.PrintTicket ticket)
    {
        var size = ticket.PageMediaSize;
        if (size?.Width.HasValue == true && size.Width.Value > 0 && size.Height.HasValue && size.Height.Value > 0 && capabilities.PageMediaSizeCapability.Count > 0)
        {
            var match = capabilities.PageMediaSizeCapability.FirstOrDefault(p => p.Width.HasValue && p.Height.HasValue && Math.Abs(p.Width.Value - size.Width.Value) < 2 && Math.Abs(p.Height.Value - size.Height.Value) < 2) ?? throw new IOException("The selected paper size is not supported by this printer. Choose a supported size and try again.");
            ticket.PageMediaSize = new System.Printing.PageMediaSize(match.PageMediaSizeName.GetValueOrDefault(), size.Width.Value, size.Height.Value);
        }
        if (ticket.Duplexing.GetValueOrDefault() != System.Printing.Duplexing.OneSided && !capabilities.DuplexingCapability.Contains(ticket.Duplexing!.Value)) throw new IOException("This printer does not support the selected two-sided mode. Choose One-sided or another printer.");
        // CreateTicket sets OutputColor in every case, so a value is present for tickets it
        // builds.
        if (capabilities.OutputColorCapability.Count > 0 && !capabilities.OutputColorCapability.Contains(ticket.OutputColor!.Value))
        {
            // A printer that lists grayscale but not monochrome gets grayscale instead of an
            // error.
            if (ticket.OutputColor == System.Printing.OutputColor.Monochrome && capabilities.OutputColorCapability.Contains(System.Printing.OutputColor.Grayscale))
                ticket.OutputColor = System.Printing.OutputColor.Grayscale;
            else throw new IOException("The selected colour mode is not supported by this printer. Choose Black and white or another printer.");
        }
    }

    /// <summary>
    /// Copies must be 1 to 999. Any colour other than "grayscale" gives Color, and any duplex other
    /// than "long" or "short" gives OneSided. For example, ("grayscale", "short") produces
    /// Monochrome with TwoSidedShortEdge.
    /// </summary>
    internal static System.Printing.PrintTicket CreateTicket(int copies, bool landscape, string paper, string color, string duplex, bool collate)
    {
        if (copies is < 1 or > 999) throw new ArgumentOutOfRangeException(nameof(copies));
        return new System.Printing.PrintTicket
        {
            CopyCount = copies,
            PageOrientation = landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait,
            PageMediaSize = PaperSize(paper),
            OutputColor = color == "grayscale" ? System.Printing.OutputColor.Monochrome : System.Printing.OutputColor.Color,
            Duplexing = duplex == "long" ? System.Printing.Duplexing.TwoSidedLongEdge : duplex == "short" ? System.Printing.Duplexing.TwoSidedShortEdge : System.Printing.Duplexing.OneSided,
            Collation = collate ? System.Printing.Collation.Collated : System.Printing.Collation.Uncollated
        };
    }

    /// <summary>
    /// Names are in millimetres and converted to 1/96 inch; A4 gives 210·96/25.4 ≈ 793.7 by
    /// 297·96/25.4 ≈ 1122.5. Any unknown name falls back to A4.
    /// </summary>
    internal static System.Printing.PageMediaSize PaperSize(string paper)
    {
        var (width, height) = paper switch
        {
            "A4" => (210.0, 297.0), "A0" => (841.0, 1189.0), "A1" => (594.0, 841.0), "A2" => (420.0, 594.0), "A3" => (297.0, 420.0), "A5" => (148.0, 210.0), "A6" => (105.0, 148.0), "B4" => (250.0, 353.0), "B5" => (176.0, 250.0),
            "Letter" => (215.9, 279.4), "Legal" => (215.9, 355.6), "Tabloid" => (279.4, 431.8), "Executive" => (184.15, 266.7), "Folio" => (215.9, 330.2), "Statement" => (139.7, 215.9), _ => (210.0, 297.0)
        };
        return new System.Printing.PageMediaSize(width * 96 / 25.4, height * 96 / 25.4);
    }

    /// <summary>
    /// Writes the bytes to a uniquely named temporary PDF, which the Closed handler deletes. The
    /// status text sits in the same grid cell, added after the viewer. Printing starts from Loaded
    /// and then from the first NavigationCompleted.
    /// </summary>
    private PdfPrintWindow(Window owner, byte[] bytes, string name, CoreWebView2Environment environment, System.Windows.Controls.PrintDialog dialog)
    {
        Owner = owner; Title = "Printing — " + Path.GetFileName(name); Width = 420; Height = 140;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        file = Path.Combine(Path.GetTempPath(), "TelroTro-print-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(file, bytes);
        var grid = new System.Windows.Controls.Grid();
        grid.Children.Add(viewer);
        grid.Children.Add(new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.White, Child = new System.Windows.Controls.TextBlock { Text = "Preparing your document for the printer…", Margin = new Thickness(22), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap } });
        Content = grid;
        // Refusing to close mid-submission keeps the viewer from being disposed while PrintAsync
        // is running on it.
        Closing += (_, e) => { if (submitting) e.Cancel = true; };
        // IO errors during deletion are swallowed so closing still completes the task.
        Closed += (_, _) => { viewer.Dispose(); try { File.Delete(file); } catch (IOException) { } completion.TrySetResult(false); };
        Loaded += async (_, _) =>
        {
            try
            {
                await viewer.EnsureCoreWebView2Async(environment);
                // The window may have closed while WebView2 was initialising.
                if (!IsLoaded) return;
                var core = viewer.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false; core.Settings.IsWebMessageEnabled = false; core.Settings.AreHostObjectsAllowed = false; core.Settings.IsStatusBarEnabled = false;
                core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
                core.NewWindowRequested += (_, e) => e.Handled = true;
                var uri = new Uri(file).AbsoluteUri;
                // Only the temporary file's own URI, ignoring any fragment, may load; every other
                // navigation is cancelled.
                core.NavigationStarting += (_, e) => { if (!string.Equals(e.Uri.Split('#')[0], uri, StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
                var started = false;
                core.NavigationCompleted += async (_, e) =>
                {
                    // The started flag makes the print run once even if NavigationCompleted fires
                    // again.
                    if (started) return; started = true;
                    try
                    {
                        if (!e.IsSuccess) throw new IOException("Unable to load the PDF for printing.");
                        submitting = true;
                        var settings = environment.CreatePrintSettings();
                        var ticket = dialog.PrintTicket;
                        settings.PrinterName = dialog.PrintQueue!.FullName;
                        // A missing or non-positive copy count becomes 1.
                        settings.Copies = Math.Max(1, ticket.CopyCount ?? 1);
                        settings.Collation = ticket.Collation == System.Printing.Collation.Collated ? CoreWebView2PrintCollation.Collated : CoreWebView2PrintCollation.Uncollated;
                        settings.ColorMode = ticket.OutputColor is System.Printing.OutputColor.Monochrome or System.Printing.OutputColor.Grayscale ? CoreWebView2PrintColorMode.Grayscale : CoreWebView2PrintColorMode.Color;
                        settings.Duplex = ticket.Duplexing == System.Printing.Duplexing.TwoSidedLongEdge ? CoreWebView2PrintDuplex.TwoSidedLongEdge : ticket.Duplexing == System.Printing.Duplexing.TwoSidedShortEdge ? CoreWebView2PrintDuplex.TwoSidedShortEdge : CoreWebView2PrintDuplex.OneSided;
                        settings.Orientation = ticket.PageOrientation is System.Printing.PageOrientation.Landscape or System.Printing.PageOrientation.ReverseLandscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
                        // Ticket sizes are in 1/96 inch and WebView2 takes inches, so A4's 793.7
                        // becomes about 8.27.
                        if (ticket.PageMediaSize?.Width is > 0 and var pageWidth && ticket.PageMediaSize?.Height is > 0 and var pageHeight)
                        {
                            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
                            settings.PageWidth = pageWidth / 96;
                            settings.PageHeight = pageHeight / 96;
                        }
                        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
                        settings.ShouldPrintBackgrounds = true;
                        settings.ShouldPrintHeaderAndFooter = false;
                        // For example, pages 2 to 5 become "2-5".
                        if (dialog.PageRangeSelection == System.Windows.Controls.PageRangeSelection.UserPages) settings.PageRanges = dialog.PageRange.PageFrom + "-" + dialog.PageRange.PageTo;
                        var status = await core.PrintAsync(settings);
                        if (status == CoreWebView2PrintStatus.Succeeded) completion.TrySetResult(true);
                        else throw new IOException(status == CoreWebView2PrintStatus.PrinterUnavailable ? "The selected printer is unavailable. Check its connection and try again." : "Windows could not queue the print job.");
                    }
                    catch (Exception error) { completion.TrySetException(error); }
                    finally { submitting = false; Close(); }
                };
                // All handlers are attached before navigating, so the first completion event is
                // not missed.
                core.Navigate(uri);
            }
            catch (Exception error) { completion.TrySetException(error); Close(); }
        };
    }
}

/// <summary>
/// Owns checks only the host. TryParse checks the full request shape: GET, one exact origin, https,
/// default port, and no user info, query or fragment.
/// </summary>
internal static class PdfResourceRequest
{
    internal const string Host = "pdf-transfer.pdftoolkit";
    internal static bool Owns(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host == Host;
    internal static bool TryParse(string url, string method, string origin, out string ticket, out long offset)
    {
        // The out values are reset first, so every false return leaves "" and 0.
        ticket = ""; offset = 0;
        if (method != "GET" || origin != "https://app.pdftoolkit" || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != Host || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) return false;
        // "/__pdf/T/N" splits into "", "__pdf", T and N, which is why exactly four parts are
        // required.
        var parts = uri.AbsolutePath.Split('/');
        // The ticket must be 48 uppercase hex characters, as Open issues. NumberStyles.None
        // rejects signs and spaces, so offsets are non-negative digits below MaximumBytes.
        if (parts.Length != 4 || parts[1] != "__pdf" || parts[2].Length != 48 || !parts[2].All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F') || !long.TryParse(parts[3], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out offset) || offset >= PdfFileTransfer.MaximumBytes) return false;
        ticket = parts[2];
        return true;
    }
}

/// <summary>
/// Latin-1 maps each byte to one character, so string indexes equal byte offsets. Each /ByteRange
/// match adds one result per signer, or one entry with integrity false describing the first
/// failure.
/// </summary>
public static class PdfSignatureVerifier
{
    public static object[] Verify(byte[] pdf)
    {
        var text = Encoding.Latin1.GetString(pdf);
        var results = new List<object>();
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]"))
        {
            // A failure in one range is recorded, and scanning continues with the next match.
            try
            {
                var r = Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray();
                // With [0 1000 9000 500] on a 9500-byte file, bytes 0–999 and 9000–9499 are
                // signed. The gap must start with '<' at 1000 and end with '>' at 8999.
                if (r[0] != 0 || r[1] <= 0 || r[2] <= r[1] || r[3] < 0 || (long)r[2] + r[3] > pdf.Length || text[r[1]] != '<' || text[r[2] - 1] != '>') throw new Exception("Invalid signature byte range");
                // m.Index is where this ByteRange text sits; inside the gap it would lie outside
                // the signed bytes.
                if (m.Index > r[1] && m.Index < r[2]) throw new Exception("Unsigned ByteRange");
                var hex = System.Text.RegularExpressions.Regex.Replace(text.Substring(r[1] + 1, r[2] - r[1] - 2), @"\s", "");
                var der = Convert.FromHexString(hex);
                if (der.Length < 2 || der[0] != 0x30) throw new Exception("Invalid CMS data");
                // The outer DER length trims padding after the CMS blob. For 30 82 1A 2B the
                // length is 0x1A2B = 6699, the offset is 4, and 6703 bytes are decoded.
                var offset = 2;
                int length = der[1];
                if ((length & 0x80) != 0)
                {
                    var octets = length & 0x7f;
                    if (octets < 1 || octets > 4 || der.Length < 2 + octets) throw new Exception("Invalid CMS length");
                    length = 0;
                    // checked makes a four-octet length that overflows int throw instead of
                    // wrapping.
                    for (var i = 0; i < octets; i++) length = checked((length * 256) + der[2 + i]);
                    offset += octets;
                }
                if (length < 0 || (long)offset + length > der.Length) throw new Exception("Truncated CMS");
                // The signed content is the two ranges joined, b + d bytes long.
                var payload = new byte[r[1] + r[3]];
                Array.Copy(pdf, 0, payload, 0, r[1]); Array.Copy(pdf, r[2], payload, r[1], r[3]);
                // true marks the signature as detached, with the content supplied from payload.
                var cms = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(payload), true);
                cms.Decode(der[..(offset + length)]);
                // Passing true verifies the signature alone; certificate validity is judged by the
                // chain below.
                cms.CheckSignature(true);
                foreach (var signer in cms.SignerInfos)
                {
                    var certificate = signer.Certificate ?? throw new Exception("Signer certificate missing");
                    using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
                    // Offline mode consults only revocation data already cached on the machine.
                    chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Offline;
                    chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
                    // Never block document opening on network revocation retrieval.
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(3);
                    var trusted = chain.Build(certificate);
                    // whole is true when the second range ends at the last byte, meaning nothing
                    // follows the signed region.
                    results.Add(new { integrity = true, whole = r[2] + r[3] == pdf.Length, subject = certificate.Subject, issuer = certificate.Issuer, expires = certificate.NotAfter, trusted,
                        reason = trusted ? "Windows trust chain verified using available revocation data" : string.Join("; ", chain.ChainStatus.Select(s => s.Status + ": " + s.StatusInformation.Trim())) });
                }
            }
            catch (Exception ex) { results.Add(new { integrity = false, reason = ex.Message }); }
        }
        return results.ToArray();
    }
}

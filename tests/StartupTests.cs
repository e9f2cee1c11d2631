/*
 * Tests for how the app starts: single-instance handoff, launch argument cleanup, chunked PDF
 * reads for the embedded page, parsing of that page's resource requests, and update file hashing.
 * In the handoff test the first instance listens while a second one fails to acquire and forwards
 * its paths. The transfer tests depend on the order of calls: Open, then reads at consecutive
 * offsets until the reader reports Done.
 */
using System.Security.Cryptography;
using System.Text;
using PdfToolkit;
using Xunit;

namespace TelroTro.Tests;

public class StartupTests
{
    [Fact]
    public async Task SecondInstanceForwardsItsFilesToTheFirst()
    {
        // The GUID keeps runs from colliding with each other or with a running copy of the app.
        var key = "DOMAIN\\user:1:" + Guid.NewGuid();
        using var first = new SingleInstance(key);
        Assert.True(first.TryAcquire());
        var received = new TaskCompletionSource<string[]>();
        // The listener completes the task source with the forwarded files or with its error; the
        // listening task itself is not awaited.
        _ = first.ListenAsync(files => { received.TrySetResult(files); return Task.CompletedTask; }, error => received.TrySetException(error));

        using var second = new SingleInstance(key);
        // A named mutex belongs to a thread, so the second launch tries from its own.
        var acquired = await Task.Factory.StartNew(second.TryAcquire, TaskCreationOptions.LongRunning);
        Assert.False(acquired);
        // Both paths, including the one containing a space, must arrive unchanged and in order.
        var forwarded = await second.ForwardAsync(["/tmp/a.pdf", "/tmp/b c.pdf"], 5000, error => throw error, true);

        Assert.True(forwarded);
        Assert.Equal(["/tmp/a.pdf", "/tmp/b c.pdf"], await received.Task);
    }

    [Fact]
    public async Task ForwardingWithNobodyListeningFails()
    {
        using var instance = new SingleInstance(Guid.NewGuid().ToString());
        Exception failure = null;
        // With no listener, forwarding returns false and reports the failure through the error
        // callback.
        Assert.False(await instance.ForwardAsync(["a.pdf"], 200, error => failure = error, true));
        Assert.NotNull(failure);
    }

    [Fact]
    public void LaunchArgumentsBecomeFullPathsWithoutBlanks()
    {
        // Empty and whitespace-only arguments are dropped, and the relative path is resolved
        // against the current directory.
        Assert.Equal([Path.GetFullPath("docs/a.pdf")], ShellLaunch.Arguments(["", "docs/a.pdf", "  "]));
    }

    [Fact]
    public void PdfTransferReadsEveryChunkAndRefusesBadRequests()
    {
        var path = Path.GetTempFileName();
        var notPdf = Path.GetTempFileName();
        try
        {
            // The file is 1,000 bytes longer than one chunk, so it takes exactly two reads; only
            // its first nine bytes form the PDF header.
            var pdf = new byte[PdfFileTransfer.ChunkBytes + 1000];
            Encoding.ASCII.GetBytes("%PDF-1.7\n").CopyTo(pdf, 0);
            File.WriteAllBytes(path, pdf);
            File.WriteAllText(notPdf, "plain text");
            using var transfer = new PdfFileTransfer();

            var (ticket, length) = transfer.Open(path);
            Assert.Equal(pdf.Length, length);
            // Offset 5 is not the next expected offset, 0, so the read is refused.
            Assert.Throws<IOException>(() => transfer.ReadBinary(ticket, 5));
            var first = transfer.ReadBinary(ticket, 0);
            // The second read starts where the first one ended.
            var last = transfer.ReadBinary(ticket, first.Data.Length);
            Assert.False(first.Done);
            Assert.True(last.Done);
            Assert.Equal(pdf, first.Data.Concat(last.Data));
            // Once Done has been reported the ticket can no longer be read, and a text file
            // without the PDF header is refused at Open.
            Assert.Throws<IOException>(() => transfer.ReadBinary(ticket, 0));
            Assert.Throws<IOException>(() => transfer.Open(notPdf));
        }
        finally
        {
            File.Delete(path);
            File.Delete(notPdf);
        }
    }

    [Fact]
    public void PdfRequestsAreAcceptedOnlyFromThePageAddress()
    {
        // A 48-character ticket and a numeric offset segment, which is parsed as a long.
        var ticket = new string('A', 48);
        var url = $"https://pdf-transfer.pdftoolkit/__pdf/{ticket}/4194304";
        Assert.True(PdfResourceRequest.TryParse(url, "GET", "https://app.pdftoolkit", out var parsed, out var offset));
        Assert.Equal((ticket, 4194304L), (parsed, offset));
        // A foreign origin, a POST, and an added query string are each refused.
        Assert.False(PdfResourceRequest.TryParse(url, "GET", "https://evil.example", out _, out _));
        Assert.False(PdfResourceRequest.TryParse(url, "POST", "https://app.pdftoolkit", out _, out _));
        Assert.False(PdfResourceRequest.TryParse(url + "?x=1", "GET", "https://app.pdftoolkit", out _, out _));
    }

    [Fact]
    public void UpdateFileMustMatchTheReleaseHash()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, [1, 2, 3]);
            // The expected hash is lowercase while Convert.ToHexString yields uppercase; CheckFile
            // compares ignoring case.
            var release = new VerifiedUpdate.Release(Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })).ToLowerInvariant());
            Assert.True(VerifiedUpdate.CheckFile(path, release));
            File.WriteAllBytes(path, [1, 2, 4]);
            // One changed byte changes the SHA-256, so the check fails.
            Assert.False(VerifiedUpdate.CheckFile(path, release));
        }
        finally
        {
            File.Delete(path);
        }
    }
}

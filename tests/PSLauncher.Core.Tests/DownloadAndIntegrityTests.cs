/*
 * Tests DownloadManager against a fake file server that serves a fixed 300,000-byte payload, plus
 * IntegrityService's SHA-256 check. The server can be told whether to honour Range headers, and
 * each test reads the file written to disk and the progress reports. The cases are a fresh
 * download, a resume of a cut file with and without Range support, a cancellation that must keep
 * the bytes that arrived, and hash comparison.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using PSLauncher.Core.Downloads;
using PSLauncher.Core.Integrity;

namespace PSLauncher.Core.Tests;

public class DownloadAndIntegrityTests
{
    /// <summary>
    /// (byte)(i * 7) wraps modulo 256, for example i = 40 gives 280, stored as 24, so the bytes
    /// vary along the file.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>A file server that honours Range when asked to.</summary>
    private static FakeHandler Server(bool supportsRange) => new(req =>
    {
        // When Range is honoured the body starts at the first range's From, or at 0 if no header
        // was sent; otherwise the header is ignored and the full payload goes out from 0.
        var from = supportsRange ? req.Headers.Range?.Ranges.First().From ?? 0 : 0;
        // For example, From = 100,000 gives a 206 with the last 200,000 bytes and a Content-Range
        // of 100000-299999/300000; from 0 gives a plain 200.
        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(Payload[(int)from..]),
        };
        if (from > 0) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, Payload.Length - 1, Payload.Length);
        return response;
    });

    /// <summary>
    /// Keeps every progress report so that tests can check the last one.
    /// </summary>
    private sealed class Recorder : IProgress<DownloadProgress>
    {
        public List<DownloadProgress> Reports { get; } = [];
        public void Report(DownloadProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task Fresh_download_writes_the_file_and_reports_progress()
    {
        using var dir = new TempDir();
        var store = new DownloadStateStore(dir.Path);
        var progress = new Recorder();
        var manager = new DownloadManager(new HttpClient(Server(true)), Log.For<DownloadManager>());

        await manager.DownloadAsync("http://server/files/1.0.0.zip", store.GetPartialPath("1.0.0"), progress, CancellationToken.None);

        Assert.Equal(Payload, File.ReadAllBytes(store.GetPartialPath("1.0.0")));
        // GetPartialSize is expected to report the length of the file that DownloadAsync wrote at
        // GetPartialPath.
        Assert.Equal(Payload.Length, store.GetPartialSize("1.0.0"));
        Assert.Equal((Payload.Length, (long)Payload.Length), (progress.Reports[^1].BytesDone, progress.Reports[^1].TotalBytes));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Cut_download_resumes_with_range_or_starts_over_without_it(bool supportsRange)
    {
        using var dir = new TempDir();
        var path = dir.File("1.0.0.zip.part");
        // The first 100,000 bytes already on disk stand for a download that was cut off.
        File.WriteAllBytes(path, Payload[..100_000]);
        var handler = Server(supportsRange);
        var progress = new Recorder();

        await new DownloadManager(new HttpClient(handler), Log.For<DownloadManager>())
            .DownloadAsync("http://server/files/1.0.0.zip", path, progress, CancellationToken.None);

        // In both cases the client must ask for bytes from 100,000 onwards. When the server
        // ignores that and returns the whole payload, the file must still equal the payload, so
        // the download has to start over rather than append.
        Assert.Equal(100_000, handler.Requests[0].Headers.Range!.Ranges.First().From);
        Assert.Equal(Payload, File.ReadAllBytes(path));
        // The reported total must be the full 300,000 bytes, both when resuming and when starting
        // over.
        Assert.Equal(Payload.Length, progress.Reports[^1].TotalBytes);
    }

    /// <summary>Gives its bytes, then stalls like a dead connection, and the user cancels.</summary>
    private sealed class StallingStream(byte[] head, CancellationTokenSource user) : MemoryStream(head)
    {
        /// <summary>
        /// When its bytes run out, the stream cancels the user's token instead of signalling the
        /// end, then waits until ct is cancelled. The test can only finish if the download passes
        /// that cancellation on to its reads.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct)
        {
            var n = await base.ReadAsync(buffer, ct);
            if (n == 0) { user.Cancel(); await Task.Delay(Timeout.Infinite, ct); }
            return n;
        }
    }

    [Fact]
    public async Task Cancelled_download_stops_and_keeps_what_arrived_for_a_resume()
    {
        using var dir = new TempDir();
        var path = dir.File("1.0.0.zip.part");
        using var cts = new CancellationTokenSource();
        var http = new HttpClient(new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new StallingStream(Payload[..50_000], cts)) }));

        // ThrowsAnyAsync also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new DownloadManager(http, Log.For<DownloadManager>()).DownloadAsync("http://server/x.zip", path, null, cts.Token));

        // The 50,000 bytes received before the stall must stay on disk so a later resume can
        // continue from them.
        Assert.Equal(Payload[..50_000], File.ReadAllBytes(path));
    }

    [Fact]
    public async Task Sha256_matches_case_insensitively_and_detects_a_change()
    {
        using var dir = new TempDir();
        var path = dir.File("a.zip");
        File.WriteAllBytes(path, Payload);
        var hex = Convert.ToHexString(SHA256.HashData(Payload));
        var integrity = new IntegrityService();

        // Lower-case and upper-case hex must both match; after one byte is appended the same hash
        // must fail.
        Assert.True(await integrity.VerifyAsync(path, hex.ToLowerInvariant()));
        Assert.True(await integrity.VerifyAsync(path, hex));
        File.AppendAllText(path, "x");
        Assert.False(await integrity.VerifyAsync(path, hex));
    }
}

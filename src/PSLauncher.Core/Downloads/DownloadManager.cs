/*
 * Streams a URL to a file. An existing file is resumed with a Range request; a server that
 * answers 200 instead of 206 sends the whole file again, which then replaces it. Progress (bytes
 * done, total, speed) is reported at most every 100 ms and once at the end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace PSLauncher.Core.Downloads;

/// <summary>
/// BytesPerSecond covers only the bytes received in the current call, not the part resumed from
/// disk.
/// </summary>
public sealed record DownloadProgress(long BytesDone, long TotalBytes, double BytesPerSecond);

public interface IDownloadManager
{
    Task DownloadAsync(string url, string destinationPath, IProgress<DownloadProgress>? progress, CancellationToken ct);
}

public sealed class DownloadManager : IDownloadManager
{
    private readonly HttpClient _http;
    private readonly ILogger<DownloadManager> _logger;

    public DownloadManager(HttpClient http, ILogger<DownloadManager> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task DownloadAsync(string url, string destinationPath, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // The length of an existing file is the offset to resume from; no file means a full
        // download.
        var existing = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than held in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 416 answer to the range request is taken as the file being already complete, and
        // progress is reported as existing of existing bytes.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            _logger.LogInformation("{Path} already complete ({Bytes} bytes)", destinationPath, existing);
            progress?.Report(new DownloadProgress(existing, existing, 0));
            return;
        }
        response.EnsureSuccessStatusCode();

        // Resuming needs both an existing file and a 206 answer; a 200 carries the whole file, so
        // FileMode.Create below truncates and rewrites it.
        var resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        var done = resumed ? existing : 0;
        // For example, 31457280 bytes on disk plus a 206 with Content-Length 73400320 gives a
        // total of 104857600; without a length the total equals what is on disk.
        var total = done + (response.Content.Headers.ContentLength ?? 0);
        _logger.LogInformation("Downloading {Url} → {Path} (resume at {Offset})", url, destinationPath, done);

        // GetFullPath makes sure even a bare file name has a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        await using var output = new FileStream(destinationPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write);
        await using var input = await response.Content.ReadAsStreamAsync(ct);

        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        long received = 0;
        var lastReport = TimeSpan.Zero;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            received += read;
            // Throttles reports to one every 100 ms or more, however many 81920-byte chunks arrive
            // in between.
            if (clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(100))
            {
                lastReport = clock.Elapsed;
                // Math.Max keeps the total from being below the bytes done when the server sent no
                // length.
                progress?.Report(new DownloadProgress(done, Math.Max(total, done), received / clock.Elapsed.TotalSeconds));
            }
        }
        // The final report always fires; the 0.001-second floor avoids dividing by zero when the
        // stream ended at once.
        progress?.Report(new DownloadProgress(done, Math.Max(total, done), received / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));
    }
}

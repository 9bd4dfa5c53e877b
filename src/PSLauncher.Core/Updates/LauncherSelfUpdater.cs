/*
 * Downloads the launcher's installer into the downloads folder, checks its SHA-256 and starts it.
 */
using Microsoft.Extensions.Logging;
using PSLauncher.Core.Downloads;
using PSLauncher.Core.Integrity;
using PSLauncher.Core.Process;
using PSLauncher.Models;

namespace PSLauncher.Core.Updates;

public interface ILauncherSelfUpdater
{
    Task UpdateAsync(LauncherInfo info, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);
}

public sealed class LauncherSelfUpdater : ILauncherSelfUpdater
{
    private readonly IDownloadManager _downloads;
    private readonly IIntegrityService _integrity;
    private readonly IDownloadStateStore _store;
    private readonly IProcessLauncher _launcher;
    private readonly ILogger<LauncherSelfUpdater> _logger;

    public LauncherSelfUpdater(IDownloadManager downloads, IIntegrityService integrity, IDownloadStateStore store,
        IProcessLauncher launcher, ILogger<LauncherSelfUpdater> logger)
    {
        _downloads = downloads;
        _integrity = integrity;
        _store = store;
        _launcher = launcher;
        _logger = logger;
    }

    public async Task UpdateAsync(LauncherInfo info, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        // The name comes from the URL's path only, so ".../setup.exe?t=1" is saved as "setup.exe".
        var name = Path.GetFileName(new Uri(info.Download.Url).LocalPath);
        // Saved beside the version archives; a file left there by an earlier attempt is resumed by
        // DownloadManager.
        var path = Path.Combine(_store.GetDownloadsDirectory(), name);
        await _downloads.DownloadAsync(info.Download.Url, path, progress, ct);
        if (!await _integrity.VerifyAsync(path, info.Download.Sha256, ct))
        {
            // Deleting it makes a retry download afresh instead of resuming a bad file.
            File.Delete(path);
            throw new InvalidDataException($"SHA-256 mismatch for launcher {info.Version}");
        }
        _logger.LogInformation("Starting launcher installer {Path}", path);
        // The installer starts only after its hash matched; the caller then shuts the launcher
        // down.
        _launcher.Launch(path);
    }
}

/*
 * Unpacks a version's archive into InstallRoot/<version>, replacing what was there.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using PSLauncher.Core.Configuration;

namespace PSLauncher.Core.Installations;

public interface IZipInstaller
{
    Task<string> InstallAsync(string zipPath, string version, CancellationToken ct = default);
}

public sealed class ZipInstaller : IZipInstaller
{
    private readonly LocalConfig _config;
    private readonly ILogger<ZipInstaller> _logger;

    public ZipInstaller(LocalConfig config, ILogger<ZipInstaller> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Runs on a thread-pool thread; the token only stops the work if it is cancelled before the
    /// task starts.
    /// </summary>
    public Task<string> InstallAsync(string zipPath, string version, CancellationToken ct = default) => Task.Run(() =>
    {
        var target = Path.Combine(_config.InstallRoot, version);
        // The old folder is removed first because ExtractToDirectory throws when a file it would
        // write already exists.
        if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);
        Directory.CreateDirectory(target);
        ZipFile.ExtractToDirectory(zipPath, target);
        _logger.LogInformation("Extracted {Zip} into {Target}", zipPath, target);
        return target;
    }, ct);
}

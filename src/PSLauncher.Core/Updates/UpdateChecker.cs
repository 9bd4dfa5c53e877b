/*
 * Tells whether the server offers a launcher newer than the running one. An unreachable server
 * means no update.
 */
using Microsoft.Extensions.Logging;
using PSLauncher.Core.Manifests;
using PSLauncher.Models;

namespace PSLauncher.Core.Updates;

public interface IUpdateChecker
{
    Task<LauncherInfo?> CheckAsync(string currentVersion, CancellationToken ct = default);
}

public sealed class UpdateChecker : IUpdateChecker
{
    private readonly IManifestService _manifests;
    private readonly ILogger<UpdateChecker> _logger;

    public UpdateChecker(IManifestService manifests, ILogger<UpdateChecker> logger)
    {
        _manifests = manifests;
        _logger = logger;
    }

    public async Task<LauncherInfo?> CheckAsync(string currentVersion, CancellationToken ct = default)
    {
        try
        {
            var info = await _manifests.GetLauncherInfoAsync(ct);
            // Both strings must parse as System.Version, which compares numerically: "1.10.0" is
            // newer than "1.9.0", and an unparsable version means no update.
            if (info is not null && Version.TryParse(info.Version, out var offered)
                && Version.TryParse(currentVersion, out var current) && offered > current)
                return info;
        }
        catch (HttpRequestException ex)
        {
            // Only HTTP failures count as no update; other errors, such as invalid JSON, reach the
            // caller.
            _logger.LogWarning(ex, "Launcher update check failed");
        }
        return null;
    }
}

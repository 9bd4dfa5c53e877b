/*
 * Reads what the server offers: the versions list, the launcher's own latest release and the
 * release notes of a version. Relative URLs in the answers are resolved against the server
 * address current at the time of the request.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using PSLauncher.Models;

namespace PSLauncher.Core.Manifests;

public interface IManifestService
{
    Task<IReadOnlyList<VersionManifest>> GetVersionsAsync(CancellationToken ct = default);
    Task<LauncherInfo?> GetLauncherInfoAsync(CancellationToken ct = default);
    Task<string> GetReleaseNotesAsync(string url, CancellationToken ct = default);
}

public sealed class ManifestService : IManifestService
{
    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;
    private readonly ILogger<ManifestService> _logger;

    public ManifestService(HttpClient http, Func<string> baseUrl, ILogger<ManifestService> logger)
    {
        _http = http;
        _baseUrl = baseUrl;
        _logger = logger;
    }

    public async Task<IReadOnlyList<VersionManifest>> GetVersionsAsync(CancellationToken ct = default)
    {
        // A JSON null body gives an empty list.
        var versions = await _http.GetFromJsonAsync<List<VersionManifest>>(Resolve("/api/versions"), ct) ?? [];
        foreach (var v in versions)
        {
            // URLs are rewritten in place on the returned objects, so callers only ever see
            // absolute ones.
            v.Download.Url = Resolve(v.Download.Url);
            if (v.ReleaseNotesUrl is not null) v.ReleaseNotesUrl = Resolve(v.ReleaseNotesUrl);
        }
        _logger.LogInformation("Server offers {Count} versions", versions.Count);
        return versions;
    }

    public async Task<LauncherInfo?> GetLauncherInfoAsync(CancellationToken ct = default)
    {
        var info = await _http.GetFromJsonAsync<LauncherInfo>(Resolve("/api/launcher"), ct);
        // Null when the server answers JSON null; transport errors reach the caller.
        if (info is not null) info.Download.Url = Resolve(info.Download.Url);
        return info;
    }

    public Task<string> GetReleaseNotesAsync(string url, CancellationToken ct = default) =>
        _http.GetStringAsync(Resolve(url), ct);

    private string Resolve(string url) =>
        new Uri(new Uri(_baseUrl().TrimEnd('/') + "/"), url.TrimStart('/')).ToString();
}

/*
 * Asks the server whether a licence key is valid for this machine, and keeps the key, the last
 * answer and the machine id in the config between runs.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using PSLauncher.Core.Configuration;
using PSLauncher.Models;

namespace PSLauncher.Core.Licensing;

public interface ILicenseService
{
    Task<LicenseValidationResponse> ValidateAsync(string key);
    void SaveCached(string key, LicenseValidationResponse response);
    LicenseValidationResponse? GetCached();
    void Clear();
    string GetMachineId();
}

public sealed class LicenseService : ILicenseService
{
    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;
    private readonly IConfigStore _store;
    private readonly LocalConfig _config;
    private readonly ILogger<LicenseService> _logger;

    public LicenseService(HttpClient http, Func<string> baseUrl, IConfigStore store, LocalConfig config, ILogger<LicenseService> logger)
    {
        _http = http;
        _baseUrl = baseUrl;
        _store = store;
        _config = config;
        _logger = logger;
    }

    public async Task<LicenseValidationResponse> ValidateAsync(string key)
    {
        var url = _baseUrl().TrimEnd('/') + "/api/license/validate";
        using var response = await _http.PostAsJsonAsync(url, new { key, machineId = GetMachineId() });
        // A refusal may come with an error status and still carry the answer as JSON.
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
            response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<LicenseValidationResponse>()
                     ?? throw new InvalidDataException("Empty licence answer");
        _logger.LogInformation("Licence validation: {Status}", answer.Status);
        return answer;
    }

    public void SaveCached(string key, LicenseValidationResponse response)
    {
        _config.LicenseKey = key;
        _config.CachedLicense = response;
        _store.Save(_config);
    }

    public LicenseValidationResponse? GetCached() => _config.CachedLicense;

    /// <summary>The key stays stored so that the onboarding dialog can offer it again.</summary>
    public void Clear()
    {
        _config.CachedLicense = null;
        _store.Save(_config);
    }

    public string GetMachineId()
    {
        if (string.IsNullOrEmpty(_config.MachineId))
        {
            _config.MachineId = Guid.NewGuid().ToString("N");
            _store.Save(_config);
        }
        return _config.MachineId;
    }
}

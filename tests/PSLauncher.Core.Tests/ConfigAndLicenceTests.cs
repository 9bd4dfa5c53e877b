/*
 * Tests the configuration store and the licence service, each against a file in a temporary
 * folder, with the licence server replaced by a fake HTTP handler. One test covers defaults, a
 * save/load round trip and the fallback for an unreadable file. Another covers a refused key: it
 * comes back as an answer, the machine id is sent and kept, and the cached answer is saved and
 * then cleared. The last expects transport failures and error statuses to throw.
 */
using System.Net;
using PSLauncher.Core.Configuration;
using PSLauncher.Core.Licensing;
using PSLauncher.Models;

namespace PSLauncher.Core.Tests;

public class ConfigAndLicenceTests
{
    [Fact]
    public void Config_round_trips_and_unreadable_file_gives_defaults()
    {
        using var dir = new TempDir();
        // No file exists yet at this path, so the first Load has to supply the default server URL,
        // the same address the stub server listens on.
        var store = new ConfigStore(dir.File("config.json"));
        Assert.Equal("http://localhost:5080", store.Load().ServerBaseUrl);

        store.Save(new LocalConfig { ServerBaseUrl = "http://127.0.0.1:9", InstallRoot = dir.Path, LicenseKey = "K",
            CachedLicense = new LicenseValidationResponse { Status = "valid", DownloadEntitlementUntil = new DateTime(2030, 1, 1) } });
        var loaded = store.Load();
        Assert.Equal(("http://127.0.0.1:9", dir.Path, "K"), (loaded.ServerBaseUrl, loaded.InstallRoot, loaded.LicenseKey));
        Assert.Equal(new DateTime(2030, 1, 1), loaded.CachedLicense!.DownloadEntitlementUntil);

        // The file is overwritten with malformed JSON, and Load is expected to return defaults
        // rather than throw.
        File.WriteAllText(dir.File("config.json"), "{ not json");
        Assert.Equal("http://localhost:5080", store.Load().ServerBaseUrl);
    }

    [Fact]
    public async Task Refused_key_is_returned_with_machine_id_sent_and_cache_is_kept_then_cleared()
    {
        using var dir = new TempDir();
        var store = new ConfigStore(dir.File("config.json"));
        var config = store.Load();
        // A 403 carrying an "invalid" body is expected to come back from ValidateAsync as a parsed
        // answer, unlike the bare 502 in the last test, which throws.
        var handler = new FakeHandler(_ => Http.Json("""{"status":"invalid","message":"Clé inconnue"}""", HttpStatusCode.Forbidden));
        var service = new LicenseService(new HttpClient(handler), () => "http://server/", store, config, Log.For<LicenseService>());

        var answer = await service.ValidateAsync("PRSRV-AAAA");

        Assert.Equal(("invalid", "Clé inconnue"), (answer.Status, answer.Message));
        Assert.Equal("http://server/api/license/validate", handler.Requests[0].RequestUri!.ToString());
        // The machine id is read after validation, so these checks tie the value sent in the
        // request body to the value stored in the config.
        var machineId = service.GetMachineId();
        Assert.Contains(machineId, handler.Bodies[0]);
        Assert.Equal(machineId, store.Load().MachineId);
        // Validating does not fill the cache on its own; only SaveCached does.
        Assert.Null(service.GetCached());

        service.SaveCached("PRSRV-AAAA", answer);
        Assert.Equal("invalid", store.Load().CachedLicense!.Status);
        service.Clear();
        Assert.Null(service.GetCached());
        // Clear is expected to drop the cached answer but keep the licence key.
        Assert.Equal(("PRSRV-AAAA", (LicenseValidationResponse?)null), (store.Load().LicenseKey, store.Load().CachedLicense));
    }

    [Fact]
    public async Task Unreachable_or_failing_licence_server_throws()
    {
        using var dir = new TempDir();
        var store = new ConfigStore(dir.File("config.json"));
        // One handler fails like a refused connection and the other returns a 502 with no body;
        // both must surface as HttpRequestException.
        var down = new FakeHandler(_ => throw new HttpRequestException("refused"));
        var broken = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.BadGateway));
        foreach (var handler in new[] { down, broken })
        {
            var service = new LicenseService(new HttpClient(handler), () => "http://server", store, store.Load(), Log.For<LicenseService>());
            await Assert.ThrowsAsync<HttpRequestException>(() => service.ValidateAsync("PRSRV-AAAA"));
        }
    }
}

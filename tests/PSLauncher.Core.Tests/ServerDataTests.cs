/*
 * Tests ManifestService and UpdateChecker against a fake server whose API sits under /base/ and
 * which routes requests by absolute path. It checks that relative download and notes URLs resolve
 * under the base, and that release notes are fetched. It also checks that only a newer launcher
 * version is offered, and that an unreachable server yields no update but makes the version list
 * throw.
 */
using System.Net;
using PSLauncher.Core.Manifests;
using PSLauncher.Core.Updates;

namespace PSLauncher.Core.Tests;

public class ServerDataTests
{
    private static FakeHandler Server(string launcherVersion) => new(req => req.RequestUri!.AbsolutePath switch
    {
        "/base/api/versions" => Http.Json("""[{"version":"1.2.0","releasedAt":"2026-01-02T00:00:00Z","releaseNotesUrl":"/notes/1.2.0.md","download":{"url":"files/1.2.0.zip","sizeBytes":10,"sha256":"ab"}}]"""),
        "/base/api/launcher" => Http.Json($$$"""{"version":"{{{launcherVersion}}}","download":{"url":"/files/setup.exe","sizeBytes":5,"sha256":"cd"}}"""),
        "/base/notes/1.2.0.md" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("# Nouveautés") },
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    });

    private static ManifestService Manifests(FakeHandler handler) =>
        new(new HttpClient(handler), () => "http://server/base/", Log.For<ManifestService>());

    [Fact]
    public async Task Versions_resolve_relative_urls_and_notes_are_fetched()
    {
        var manifests = Manifests(Server("0.5.0"));

        var v = Assert.Single(await manifests.GetVersionsAsync());

        Assert.Equal(("1.2.0", 10L), (v.Version, v.Download.SizeBytes));
        Assert.Equal("http://server/base/files/1.2.0.zip", v.Download.Url);
        Assert.Equal("# Nouveautés", await manifests.GetReleaseNotesAsync(v.ReleaseNotesUrl!));
    }

    [Theory]
    [InlineData("0.6.0", true)]
    [InlineData("0.5.0", false)]
    public async Task Update_checker_offers_only_a_newer_launcher(string offered, bool expected)
    {
        // The current version is 0.5.0: an offer of 0.6.0 must produce an update, while an equal
        // 0.5.0 must give null.
        var info = await new UpdateChecker(Manifests(Server(offered)), Log.For<UpdateChecker>()).CheckAsync("0.5.0");

        Assert.Equal(expected, info is not null);
        if (info is not null) Assert.Equal("http://server/base/files/setup.exe", info.Download.Url);
    }

    [Fact]
    public async Task Unreachable_server_means_no_update_but_fails_the_version_list()
    {
        var manifests = Manifests(new FakeHandler(_ => throw new HttpRequestException("refused")));

        // The checker is expected to absorb the connection failure and return null, while
        // GetVersionsAsync must let it propagate.
        Assert.Null(await new UpdateChecker(manifests, Log.For<UpdateChecker>()).CheckAsync("0.5.0"));
        await Assert.ThrowsAsync<HttpRequestException>(() => manifests.GetVersionsAsync());
    }
}

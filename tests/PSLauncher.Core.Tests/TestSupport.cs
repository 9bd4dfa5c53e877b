/*
 * Shared test helpers: a fake HTTP handler that records requests, a temporary folder removed on
 * dispose, loggers that discard output, and a builder for JSON responses.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;

namespace PSLauncher.Core.Tests;

/// <summary>Answers each request with the given function, and remembers the requests.</summary>
sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];
    public List<string?> Bodies { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        // The body text is kept so tests can search it, as the licence test does for the machine
        // id; the entry is null when the request had no content.
        Bodies.Add(request.Content is null ? null : await request.Content.ReadAsStringAsync(ct));
        return answer(request);
    }
}

/// <summary>A temporary folder deleted after the test.</summary>
sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance gets a new, uniquely named folder under the system temp directory.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("pslauncher-tests-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// The recursive delete removes everything the test wrote there.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

static class Log
{
    public static NullLogger<T> For<T>() => NullLogger<T>.Instance;
}

static class Http
{
    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}

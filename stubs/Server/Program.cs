/*
 * Stand-in for the launcher's server and its licence server, for running the launcher on this
 * machine. Everything is computed from a data folder at request time (`--data <folder>`, default
 * ./data): `<version>.zip` files are the offered versions, `<version>.md` their release notes and
 * `PSLauncherSetup-<version>.cmd` the launcher's installer. The licence route refuses every key.
 */
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(app.Environment.ContentRootPath, "data"));
const string LauncherPrefix = "PSLauncherSetup-";

object Download(FileInfo file) => new
{
    url = "/files/" + file.Name,
    sizeBytes = file.Length,
    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file.FullName))),
};

app.MapGet("/health", () => "OK — serveur de remplacement PSLauncher");

app.MapGet("/api/versions", () =>
    new DirectoryInfo(data).GetFiles("*.zip").OrderBy(f => f.Name).Select(zip =>
    {
        var version = Path.GetFileNameWithoutExtension(zip.Name);
        return new
        {
            version,
            releasedAt = zip.LastWriteTimeUtc,
            releaseNotesUrl = File.Exists(Path.Combine(data, version + ".md")) ? $"/notes/{version}.md" : null,
            download = Download(zip),
        };
    }));

app.MapGet("/api/launcher", () =>
    new DirectoryInfo(data).GetFiles(LauncherPrefix + "*").Select(f => new
    {
        version = Path.GetFileNameWithoutExtension(f.Name)[LauncherPrefix.Length..],
        download = Download(f),
    }).FirstOrDefault() is { } info ? Results.Ok(info) : Results.NotFound());

app.MapGet("/files/{name}", (string name) =>
{
    var path = Path.Combine(data, Path.GetFileName(name));
    return File.Exists(path)
        ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.MapGet("/notes/{name}", (string name) =>
{
    var path = Path.Combine(data, Path.GetFileName(name));
    return File.Exists(path) ? Results.Text(File.ReadAllText(path), "text/markdown; charset=utf-8") : Results.NotFound();
});

// No key is ever valid here: the stand-in has no licence database.
app.MapPost("/api/license/validate", (LicenseRequest request) => new
{
    status = "invalid",
    message = "Clé inconnue : ce serveur de remplacement n'accepte aucune clé.",
    serverTime = DateTime.UtcNow,
});

app.Run(app.Configuration["urls"] ?? "http://localhost:5080");

record LicenseRequest(string? Key, string? MachineId);

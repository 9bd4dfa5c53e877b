/*
 * Knows the versions installed under the current install root. Each installed folder holds a
 * small marker file with its record; folders without one are not listed.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PSLauncher.Models;

namespace PSLauncher.Core.Installations;

public interface IInstallationRegistry
{
    IReadOnlyList<InstalledVersion> List();
    InstalledVersion Record(string version, string folderPath);
    void Remove(string version);
}

public sealed class InstallationRegistry : IInstallationRegistry
{
    private const string MarkerName = ".pslauncher-install.json";
    private readonly ILogger<InstallationRegistry> _logger;
    /// <summary>
    /// A function rather than a string, so every call reads the install root as it is now, after
    /// any settings change.
    /// </summary>
    private readonly Func<string> _installRoot;

    public InstallationRegistry(ILogger<InstallationRegistry> logger, Func<string> installRoot)
    {
        _logger = logger;
        _installRoot = installRoot;
    }

    public IReadOnlyList<InstalledVersion> List()
    {
        var root = _installRoot();
        // A missing install root means nothing is installed, not an error.
        if (!Directory.Exists(root)) return [];
        var result = new List<InstalledVersion>();
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            var marker = Path.Combine(dir, MarkerName);
            if (!File.Exists(marker)) continue;
            try
            {
                // A marker that cannot be read or parsed is logged and skipped, and one holding
                // JSON null gives null and is also skipped.
                if (JsonSerializer.Deserialize<InstalledVersion>(File.ReadAllText(marker), JsonSerializerOptions.Web) is { } v)
                    result.Add(v);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                _logger.LogWarning(ex, "Unreadable install marker {Marker}", marker);
            }
        }
        return result;
    }

    public InstalledVersion Record(string version, string folderPath)
    {
        // Scanned before the marker is written, so the marker is not counted in SizeBytes; the
        // same list serves for the executable search and the size sum.
        var files = Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories).ToList();
        // Picks the first .exe found anywhere in the tree in enumeration order, else the first
        // top-level file, else an empty path.
        var exe = files.FirstOrDefault(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                  ?? Directory.EnumerateFiles(folderPath).FirstOrDefault()
                  ?? string.Empty;
        var installed = new InstalledVersion
        {
            Version = version,
            InstalledAt = DateTime.UtcNow,
            ExecutablePath = exe,
            FolderPath = folderPath,
            SizeBytes = files.Sum(f => new FileInfo(f).Length),
        };
        // The marker goes at the root of the version folder, which is exactly where List looks for
        // it.
        File.WriteAllText(Path.Combine(folderPath, MarkerName), JsonSerializer.Serialize(installed, JsonSerializerOptions.Web));
        _logger.LogInformation("Recorded {Version} at {Folder}", version, folderPath);
        return installed;
    }

    public void Remove(string version)
    {
        // When no marker lists the version, the folder InstallRoot/<version> is deleted instead,
        // if it exists.
        var folder = List().FirstOrDefault(v => v.Version == version)?.FolderPath
                     ?? Path.Combine(_installRoot(), version);
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
        _logger.LogInformation("Removed {Version}", version);
    }
}

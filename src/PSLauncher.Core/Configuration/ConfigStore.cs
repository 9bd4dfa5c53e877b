/*
 * Reads and writes LocalConfig as a JSON file under the user's local application data folder. A
 * missing or unreadable file gives the defaults.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PSLauncher.Core.Configuration;

public interface IConfigStore
{
    LocalConfig Load();
    void Save(LocalConfig config);
}

public sealed class ConfigStore : IConfigStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively; indented
    /// output keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    private readonly ILogger _logger;

    public ConfigStore(ILogger<ConfigStore> logger)
        : this(Path.Combine(LocalConfig.AppDataDirectory, "config.json"), logger) { }

    /// <summary>
    /// Lets a caller choose the file path; with no logger given, warnings are dropped.
    /// </summary>
    public ConfigStore(string path, ILogger? logger = null)
    {
        _path = path;
        _logger = logger ?? NullLogger.Instance;
    }

    public LocalConfig Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<LocalConfig>(File.ReadAllText(_path), Json) ?? new LocalConfig();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, access and JSON errors fall back to defaults; any other exception still
            // reaches the caller.
            _logger.LogWarning(ex, "Config unreadable, using defaults ({Path})", _path);
        }
        return new LocalConfig();
    }

    public void Save(LocalConfig config)
    {
        // The folder is created first so a first save works; unlike Load, Save lets write errors
        // reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(config, Json));
    }
}

/*
 * The launcher's settings as stored on disk: server address, install folder and what licensing
 * keeps between runs.
 */
using PSLauncher.Models;

namespace PSLauncher.Core.Configuration;

public sealed class LocalConfig
{
    public static string AppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PSLauncher");

    public string ServerBaseUrl { get; set; } = "http://localhost:5080";
    public string InstallRoot { get; set; } = Path.Combine(AppDataDirectory, "versions");

    public string? LicenseKey { get; set; }
    public LicenseValidationResponse? CachedLicense { get; set; }
    public string? MachineId { get; set; }
}

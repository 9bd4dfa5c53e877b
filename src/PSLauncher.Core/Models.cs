/*
 * Data exchanged with the server (camelCase JSON) and kept on disk: licence answers, version and
 * launcher manifests, and the record of an installed version.
 */
namespace PSLauncher.Models;

public sealed class LicenseValidationResponse
{
    /// <summary>"valid", "expired", "revoked", "machine_limit_exceeded" or any other refusal.</summary>
    public string Status { get; set; } = string.Empty;
    public string? OwnerName { get; set; }
    public DateTime? DownloadEntitlementUntil { get; set; }
    public DateTime? IssuedAt { get; set; }
    public DateTime? ServerTime { get; set; }
    public string? Message { get; set; }
}

public sealed class DownloadInfo
{
    public string Url { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class VersionManifest
{
    public string Version { get; set; } = string.Empty;
    public DateTime ReleasedAt { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public DownloadInfo Download { get; set; } = new();
}

public sealed class LauncherInfo
{
    public string Version { get; set; } = string.Empty;
    public DownloadInfo Download { get; set; } = new();
}

public sealed class InstalledVersion
{
    public string Version { get; set; } = string.Empty;
    public DateTime InstalledAt { get; set; }
    public string ExecutablePath { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}

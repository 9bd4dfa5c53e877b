/*
 * Backs the settings page. The constructor copies the server URL and install root from the shared
 * LocalConfig into bindable properties, and only Save writes them back and persists them through
 * the config store. License text, icon and severity are recomputed on every read from the license
 * service's cached result, so the view sees a change only when a property-changed notification is
 * raised. The cache size is a sum over the files directly inside the downloads folder, computed at
 * construction and again after clearing. The [RelayCommand] methods become the page's commands.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PSLauncher.Core.Configuration;
using PSLauncher.Core.Downloads;
using PSLauncher.Core.Licensing;
using PSLauncher.Models;
using System.Windows;
using System.Windows.Controls;

namespace PSLauncher.App.ViewModels;

/// <summary>
/// Settings page : URL serveur, dossier d'installation, détails license,
/// machine id, cache, et infos techniques.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IConfigStore _configStore;
    /// <summary>
    /// The shared settings object; edits made on the page stay in the bound properties until Save
    /// copies them in.
    /// </summary>
    private readonly LocalConfig _config;
    private readonly ILicenseService _licenseService;
    private readonly IDownloadStateStore _downloadStore;
    private readonly HttpClient _http;
    private readonly ILogger<SettingsViewModel> _logger;

    [ObservableProperty] private string _serverBaseUrl;
    [ObservableProperty] private string _installRoot;
    [ObservableProperty] private string _connectionStatus;
    [ObservableProperty] private bool _isTestingConnection;
    /// <summary>
    /// Shown until a size computation succeeds, and shown again whenever the computation throws.
    /// </summary>
    [ObservableProperty] private string _cacheSizeDisplay = "—";

    public string LauncherVersion { get; }
    public string MachineId       { get; }
    public string LogsDirectory   { get; }
    public string CacheDirectory  { get; }

    /// <summary>« Licence valide jusqu'au XX/YY/ZZZZ » ou « Aucune license ».</summary>
    public string LicenseInfo
    {
        get
        {
            var l = _licenseService.GetCached();
            if (l is null) return "Aucune license activée — clique pour saisir une clé";
            // Status strings are compared exactly; any other status, such as revoked, falls
            // through to the last line, which shows the raw status.
            if (l.Status == "valid")  return $"{l.OwnerName} • valable jusqu'au {l.DownloadEntitlementUntil:dd/MM/yyyy}";
            if (l.Status == "expired") return $"{l.OwnerName} • expirée le {l.DownloadEntitlementUntil:dd/MM/yyyy}";
            return $"{l.OwnerName} • {l.Status}";
        }
    }

    /// <summary>Icône pour la card license (✓/⚠/🚫/🔒).</summary>
    public string LicenseIcon
    {
        get
        {
            var l = _licenseService.GetCached();
            if (l is null)              return "🔒";
            return l.Status switch
            {
                "valid"   => IsExpiringSoon(l) ? "⏰" : "✓",
                "expired" => "⚠",
                "revoked" => "🚫",
                _         => "❓",
            };
        }
    }

    public string LicenseSeverity
    {
        get
        {
            var l = _licenseService.GetCached();
            if (l is null) return "Error";
            // Only a valid license can be Ok; no license, expired, revoked and unknown statuses
            // all map to Error.
            if (l.Status == "valid") return IsExpiringSoon(l) ? "Warning" : "Ok";
            return "Error";
        }
    }

    /// <summary>
    /// A null date never counts as soon. A date 10 days ahead gives 10 &lt; 30 and counts, and a
    /// date already past gives negative days and counts too.
    /// </summary>
    private static bool IsExpiringSoon(LicenseValidationResponse l) =>
        l.DownloadEntitlementUntil is { } d && (d - DateTime.UtcNow).TotalDays < 30;

    public SettingsViewModel(
        IConfigStore configStore,
        LocalConfig config,
        ILicenseService licenseService,
        IDownloadStateStore downloadStore,
        HttpClient http,
        ILogger<SettingsViewModel> logger)
    {
        _configStore = configStore;
        _config = config;
        _licenseService = licenseService;
        _downloadStore = downloadStore;
        _http = http;
        _logger = logger;

        _serverBaseUrl = config.ServerBaseUrl;
        _installRoot = config.InstallRoot;
        // Falls back to 0.0.0 when the assembly carries no version.
        LauncherVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        MachineId = licenseService.GetMachineId();
        LogsDirectory = App.LogsDirectory;
        CacheDirectory = downloadStore.GetDownloadsDirectory();
        // Runs after CacheDirectory is assigned, because the size is computed from that folder.
        RefreshCacheSize();
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        ConnectionStatus = "Test en cours…";
        // Stays true across both awaits and is reset in finally, whatever the outcome.
        IsTestingConnection = true;
        try
        {
            // Trailing slashes are trimmed, so a base ending in one or more slashes still yields a
            // single slash before health.
            var url = ServerBaseUrl.TrimEnd('/') + "/health";
            // The shared client has no timeout (for large downloads), so the test sets its own:
            // a server that accepts the connection but never answers ends as an error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var resp = await _http.GetAsync(url, cts.Token);
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(cts.Token);
                // At most the first 80 characters of the body are shown; an empty body leaves
                // nothing after the dash.
                ConnectionStatus = $"✓ OK ({(int)resp.StatusCode}) — {body[..Math.Min(80, body.Length)]}";
            }
            else
            {
                ConnectionStatus = $"✗ HTTP {(int)resp.StatusCode}";
            }
        }
        catch (Exception ex)
        {
            // Any exception from sending the request or reading the body becomes a status message
            // instead of propagating.
            ConnectionStatus = $"✗ Erreur : {ex.Message}";
        }
        finally
        {
            IsTestingConnection = false;
        }
    }

    [RelayCommand]
    private void BrowseInstallRoot()
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Choisir le dossier d'installation",
            InitialDirectory = Directory.Exists(InstallRoot) ? InstallRoot : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        if (dlg.ShowDialog() == true)
        {
            // Only the bound property changes; nothing is persisted until Save.
            InstallRoot = dlg.FolderName;
        }
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        if (Directory.Exists(LogsDirectory))
            Process.Start(new ProcessStartInfo(LogsDirectory) { UseShellExecute = true, Verb = "open" });
    }

    [RelayCommand]
    private void OpenCacheFolder()
    {
        if (Directory.Exists(CacheDirectory))
            Process.Start(new ProcessStartInfo(CacheDirectory) { UseShellExecute = true, Verb = "open" });
    }

    [RelayCommand]
    private void ClearCache()
    {
        var confirm = MessageBox.Show(
            "Vider le cache de téléchargements ? Les téléchargements en cours/pause seront perdus.",
            "Confirmer", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // No is the default button, and any answer other than Yes aborts.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // Only files directly in the folder are deleted, and subfolders are left. A failed
            // delete is logged and skipped so the remaining files are still tried.
            foreach (var f in Directory.EnumerateFiles(CacheDirectory))
            {
                try { File.Delete(f); }
                catch (Exception ex) { _logger.LogWarning(ex, "Cannot delete {F}", f); }
            }
            RefreshCacheSize();
        }
        catch (Exception ex)
        {
            // Reached when enumeration itself throws, for example when the folder does not exist.
            _logger.LogError(ex, "ClearCache failed");
            MessageBox.Show("Échec : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void CopyMachineId()
    {
        // Clipboard access can throw, so a failure is only logged.
        try { System.Windows.Clipboard.SetText(MachineId); }
        catch (Exception ex) { _logger.LogWarning(ex, "Clipboard failed"); }
    }

    [RelayCommand]
    private void Save()
    {
        // The same trailing-slash trim as the connection test, so the stored URL ends without one.
        _config.ServerBaseUrl = ServerBaseUrl.TrimEnd('/');
        _config.InstallRoot = InstallRoot;
        _configStore.Save(_config);
        _logger.LogInformation("Settings saved");
    }

    [RelayCommand]
    private void DeactivateLicense()
    {
        var confirm = MessageBox.Show(
            "Désactiver la license sur cette machine ?\nTu pourras la réactiver avec ta clé.",
            "Confirmer", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        // LicenseInfo is re-announced so the view reads it again from the service.
        _licenseService.Clear();
        OnPropertyChanged(nameof(LicenseInfo));
    }

    private void RefreshCacheSize()
    {
        try
        {
            long total = 0;
            // A missing folder leaves the total at 0, which displays as 0 o.
            if (Directory.Exists(CacheDirectory))
            {
                foreach (var f in Directory.EnumerateFiles(CacheDirectory))
                    total += new FileInfo(f).Length;
            }
            CacheSizeDisplay = FormatSize(total);
        }
        catch
        {
            CacheSizeDisplay = "—";
        }
    }

    private static string FormatSize(long bytes)
    {
        // Zero and negative sizes return 0 o directly.
        if (bytes <= 0) return "0 o";
        string[] units = { "o", "Ko", "Mo", "Go", "To" };
        double d = bytes;
        int i = 0;
        // Divides by 1024 until the value is below 1024 or the unit is To. For example, 1536 gives
        // 1.5 after one step and displays as 1.5 Ko, using the current culture's decimal
        // separator. Sizes beyond To stay in To.
        while (d >= 1024 && i < units.Length - 1) { d /= 1024; i++; }
        return $"{d:0.#} {units[i]}";
    }
}

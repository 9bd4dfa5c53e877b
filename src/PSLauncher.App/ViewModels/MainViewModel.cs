/*
 * Backs the main window. At start it offers a newer launcher when the server has one, asks for a
 * licence when none is cached, then lists the versions: installed ones joined to their server
 * entry, followed by those only on the server. Each row's buttons call back into this class to
 * install (download with resume → SHA-256 → unzip → registry), launch, uninstall, show release
 * notes or open the folder. The more-menu opens the settings and the licence details.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PSLauncher.App.Services;
using PSLauncher.App.Views;
using PSLauncher.Core.Configuration;
using PSLauncher.Core.Downloads;
using PSLauncher.Core.Installations;
using PSLauncher.Core.Integrity;
using PSLauncher.Core.Licensing;
using PSLauncher.Core.Manifests;
using PSLauncher.Core.Process;
using PSLauncher.Core.Updates;
using PSLauncher.Models;

namespace PSLauncher.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly IServiceProvider _services;
    private readonly LocalConfig _config;
    private readonly IManifestService _manifests;
    private readonly IInstallationRegistry _registry;
    private readonly IDownloadStateStore _downloadStore;
    private readonly IDownloadManager _downloads;
    private readonly IIntegrityService _integrity;
    private readonly IZipInstaller _installer;
    private readonly IProcessLauncher _launcher;
    private readonly ILicenseService _license;
    private readonly IUpdateChecker _updateChecker;
    private readonly ILauncherSelfUpdater _selfUpdater;
    private readonly IToastService _toasts;
    private readonly ILogger<MainViewModel> _logger;

    public ObservableCollection<VersionRowViewModel> Rows { get; } = [];

    [ObservableProperty] private string _statusMessage = "Chargement…";

    public MainViewModel(IServiceProvider services, LocalConfig config, IManifestService manifests,
        IInstallationRegistry registry, IDownloadStateStore downloadStore, IDownloadManager downloads,
        IIntegrityService integrity, IZipInstaller installer, IProcessLauncher launcher, ILicenseService license,
        IUpdateChecker updateChecker, ILauncherSelfUpdater selfUpdater, IToastService toasts, ILogger<MainViewModel> logger)
    {
        _services = services;
        _config = config;
        _manifests = manifests;
        _registry = registry;
        _downloadStore = downloadStore;
        _downloads = downloads;
        _integrity = integrity;
        _installer = installer;
        _launcher = launcher;
        _license = license;
        _updateChecker = updateChecker;
        _selfUpdater = selfUpdater;
        _toasts = toasts;
        _logger = logger;

        // Runs once the main window is shown, so the dialogs can use it as their owner.
        Application.Current.Dispatcher.InvokeAsync(StartAsync, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Gives three components (for example "1.4.2"), or "0.0.0" when the assembly has no version;
    /// UpdateChecker parses this string with Version.TryParse to compare it with the server's
    /// launcher version.
    /// </summary>
    private static string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The order matters: the update offer comes first, and if the installer has been started the
    /// app is shutting down, so neither the licence prompt nor the list load happens.
    /// </summary>
    private async Task StartAsync()
    {
        if (await OfferLauncherUpdateAsync()) return;
        // Onboarding runs before ReloadAsync so that Wire computes each row's download permission
        // from the licence the dialog may have just cached.
        if (_license.GetCached() is null) ShowOnboarding();
        await ReloadAsync();
    }

    /// <summary>True when the installer was started and the app is shutting down.</summary>
    private async Task<bool> OfferLauncherUpdateAsync()
    {
        // Null means the server offers nothing newer or could not be reached, and startup then
        // continues as usual.
        var info = await _updateChecker.CheckAsync(CurrentVersion);
        if (info is null) return false;
        var dialog = new LauncherUpdateDialog(info, CurrentVersion) { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
        if (!dialog.UpdateRequested) return false;
        try
        {
            _toasts.ShowInfo("Mise à jour", $"Téléchargement du launcher v{info.Version}…");
            await _selfUpdater.UpdateAsync(info);
            // The installer was started by UpdateAsync just before, so the running launcher closes
            // to let it replace the files.
            Application.Current.Shutdown();
            return true;
        }
        catch (Exception ex)
        {
            // A failed update returns false, so StartAsync goes on to the licence check and the
            // versions list.
            _logger.LogError(ex, "Launcher self-update failed");
            _toasts.ShowError("Mise à jour impossible", ex.Message);
            return false;
        }
    }

    private async Task ReloadAsync()
    {
        // Stays empty when the server fails, so only installed rows are shown and none of them
        // gets a server entry joined.
        IReadOnlyList<VersionManifest> remote = [];
        try
        {
            remote = await _manifests.GetVersionsAsync();
            StatusMessage = $"{remote.Count} version(s) sur le serveur";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Versions list unavailable");
            StatusMessage = $"Serveur injoignable ({_config.ServerBaseUrl}) : {ex.Message}";
        }

        // Read from disk whatever the server answered, so installed versions stay usable offline.
        var installed = _registry.List();
        Rows.Clear();
        // Installed rows come first, most recent install first, each joined to the server entry
        // with exactly the same Version string: an installed "1.2.0" joins "1.2.0" but not "1.2".
        foreach (var i in installed.OrderByDescending(i => i.InstalledAt))
            Rows.Add(Wire(VersionRowViewModel.ForInstalled(i, remote.FirstOrDefault(r => r.Version == i.Version))));
        // Server-only rows follow, newest release first, skipping any version already listed as
        // installed.
        foreach (var r in remote.Where(r => installed.All(i => i.Version != r.Version)).OrderByDescending(r => r.ReleasedAt))
            Rows.Add(Wire(VersionRowViewModel.ForRemote(r)));
    }

    private VersionRowViewModel Wire(VersionRowViewModel row)
    {
        // The discard starts the task without awaiting it; InstallAsync and ShowReleaseNotesAsync
        // catch their own errors and report them with toasts.
        row.InstallHandler = r => _ = InstallAsync(r);
        row.LaunchHandler = Launch;
        row.UninstallHandler = r => _ = UninstallAsync(r);
        row.ShowReleaseNotesHandler = r => _ = ShowReleaseNotesAsync(r);
        row.OpenFolderHandler = OpenFolder;
        row.LicenseAllowsDownload = LicenseAllows(row);
        // Only server-only rows show a resumable size: the byte count of any partial archive left
        // by an earlier attempt, or 0 when there is none.
        if (row.IsRemoteOnly) row.ResumableBytes = _downloadStore.GetPartialSize(row.Version);
        return row;
    }

    /// <summary>A valid or expired licence covers the versions released up to its entitlement date.</summary>
    private bool LicenseAllows(VersionRowViewModel row) =>
        _license.GetCached() is { Status: "valid" or "expired", DownloadEntitlementUntil: { } until }
        && until >= row.ReleasedAt;

    /// <summary>
    /// Needed after a licence dialog, because the cached licence can change without the rows being
    /// rebuilt.
    /// </summary>
    private void RefreshLicenseFlags()
    {
        foreach (var row in Rows) row.LicenseAllowsDownload = LicenseAllows(row);
    }

    private async Task InstallAsync(VersionRowViewModel row)
    {
        // The licence is checked again at click time, and rows without a server entry cannot be
        // installed.
        if (row.Remote is not { } remote || !LicenseAllows(row)) return;
        // The same partial file is used by every attempt, so DownloadManager resumes from its
        // current length.
        var partial = _downloadStore.GetPartialPath(row.Version);
        row.ProgressPercent = 0;
        row.ProgressDetail = string.Empty;
        row.State = VersionRowState.Downloading;
        try
        {
            var progress = new Progress<DownloadProgress>(p =>
            {
                // For example, 26214400 of 104857600 bytes gives 25.0; an unknown total of 0 gives
                // 0 rather than dividing by zero.
                row.ProgressPercent = p.TotalBytes > 0 ? p.BytesDone * 100.0 / p.TotalBytes : 0;
                // 1048576 bytes is one Mo, so 52428800 bytes shows as "50.0 Mo".
                row.ProgressDetail = $"{p.BytesDone / 1048576.0:0.0} Mo / {p.TotalBytes / 1048576.0:0.0} Mo · {p.BytesPerSecond / 1048576.0:0.0} Mo/s";
            });
            // CancellationToken.None means this download cannot be cancelled from here.
            await _downloads.DownloadAsync(remote.Download.Url, partial, progress, CancellationToken.None);

            row.State = VersionRowState.Installing;
            row.ProgressDetail = "Vérification de l'intégrité…";
            if (!await _integrity.VerifyAsync(partial, remote.Download.Sha256))
            {
                File.Delete(partial);
                throw new InvalidDataException("Le fichier téléchargé est corrompu (SHA-256 différent).");
            }
            row.ProgressDetail = "Extraction…";
            // Replaces any existing folder for this version and returns the folder path that gets
            // recorded.
            var folder = await _installer.InstallAsync(partial, row.Version);
            // Writes the marker file; only from then on does the registry list this version.
            _registry.Record(row.Version, folder);
            // The archive is deleted only after the version is recorded, so a failure before this
            // point leaves it on disk for a retry.
            File.Delete(partial);

            row.State = VersionRowState.InstalledIdle;
            _toasts.ShowSuccess("Installation terminée", $"La version {row.Version} est prête.");
            // Rebuilds every row, so this row object is replaced by a new installed row.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Install of {Version} failed", row.Version);
            // The row becomes installable again, and its resumable size is re-read from disk: 0
            // after a hash mismatch, since that file was deleted.
            row.State = VersionRowState.AvailableIdle;
            row.ResumableBytes = _downloadStore.GetPartialSize(row.Version);
            _toasts.ShowError($"Échec de l'installation de {row.Version}", ex.Message);
        }
    }

    private void Launch(VersionRowViewModel row)
    {
        try
        {
            _launcher.Launch(row.ExecutablePath);
            _toasts.ShowInfo("Lancement", $"Version {row.Version} démarrée.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Launch of {Version} failed", row.Version);
            _toasts.ShowError($"Impossible de lancer {row.Version}", ex.Message);
        }
    }

    private async Task UninstallAsync(VersionRowViewModel row)
    {
        var confirm = MessageBox.Show($"Désinstaller la version {row.Version} ?", "Confirmer",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        row.State = VersionRowState.Uninstalling;
        try
        {
            // Task.Run keeps the recursive folder delete off the UI thread.
            await Task.Run(() => _registry.Remove(row.Version));
            _toasts.ShowSuccess("Désinstallation terminée", $"La version {row.Version} a été supprimée.");
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Uninstall of {Version} failed", row.Version);
            // On failure the row goes back to its installed state so the user can try again.
            row.State = VersionRowState.InstalledIdle;
            _toasts.ShowError($"Échec de la désinstallation de {row.Version}", ex.Message);
        }
    }

    private async Task ShowReleaseNotesAsync(VersionRowViewModel row)
    {
        // The row's Notes button is disabled when there is no notes URL.
        if (row.Remote?.ReleaseNotesUrl is not { } url) return;
        try
        {
            // The URL was already made absolute by GetVersionsAsync, and resolving an absolute URL
            // again leaves it as it is.
            var markdown = await _manifests.GetReleaseNotesAsync(url);
            new ReleaseNotesViewerDialog(row.Version, markdown) { Owner = Application.Current.MainWindow }.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Release notes of {Version} unavailable", row.Version);
            _toasts.ShowError("Notes de version indisponibles", ex.Message);
        }
    }

    private void OpenFolder(VersionRowViewModel row)
    {
        if (Directory.Exists(row.FolderPath)) _launcher.OpenFolder(row.FolderPath);
        else _toasts.ShowInfo("Dossier", $"La version {row.Version} n'est pas installée.");
    }

    private void ShowOnboarding()
    {
        // The stored key is passed so the dialog can offer it again; the flags are refreshed
        // afterwards because the dialog may have changed the cached licence.
        new OnboardingDialog(_license, _config.LicenseKey) { Owner = Application.Current.MainWindow }.ShowDialog();
        RefreshLicenseFlags();
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        // The settings view model is resolved from the container each time the dialog opens;
        // confirming reloads the list, and cancelling only recomputes the licence flags.
        var dialog = new SettingsDialog(_services.GetRequiredService<SettingsViewModel>()) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() == true) await ReloadAsync();
        else RefreshLicenseFlags();
    }

    [RelayCommand]
    private void OpenLicense()
    {
        // With no cached licence there are no details to show, so onboarding opens instead.
        if (_license.GetCached() is not { } cached)
        {
            ShowOnboarding();
            return;
        }
        var dialog = new LicenseDetailsDialog(_license, cached) { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
        // After deactivation the user is taken straight back to onboarding.
        if (dialog.DeactivateRequested) ShowOnboarding();
    }
}

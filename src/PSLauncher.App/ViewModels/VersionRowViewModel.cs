/*
 * Represents one row of the version list, built either from a local installation or from a remote
 * manifest entry, and exposes labels, sizes, dates and button enablement derived from a mutable
 * State plus license and resume data. The owning list sets the handler delegates and then updates
 * State, ProgressPercent, ProgressDetail, ResumableBytes and LicenseAllowsDownload as work
 * advances. The generated change notifications keep the derived labels and the CanExecute state of
 * the Launch, Install and Uninstall commands in step with those fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSLauncher.Models;

namespace PSLauncher.App.ViewModels;

/// <summary>
/// Couvre deux cas : versions installées (telles que <see cref="InstalledVersion"/>)
/// et versions distantes non installées (depuis l'index manifest).
/// </summary>
public sealed partial class VersionRowViewModel : ObservableObject
{
    public string Version { get; }
    public DateTime ReleasedAt { get; }
    /// <summary>
    /// Both paths are empty strings for rows created from a remote manifest only.
    /// </summary>
    public string ExecutablePath { get; }
    public string FolderPath { get; }
    /// <summary>Taille fichier sur disque OU taille du download pour les non-installées.</summary>
    public long SizeBytes { get; }

    /// <summary>Refs aux modèles bruts pour la dialog notes.</summary>
    public InstalledVersion? Installed { get; }
    /// <summary>
    /// Null when an installed version has no matching server entry; release notes and the resume
    /// percentage then have nothing to read.
    /// </summary>
    public VersionManifest? Remote { get; }

    /// <summary>
    /// False for any row without a remote manifest, since only the manifest carries the notes
    /// address.
    /// </summary>
    public bool HasReleaseNotes => Remote?.ReleaseNotesUrl is not null;

    /// <summary>True si un download a été abandonné et qu'on peut le reprendre.</summary>
    public bool HasResumableDownload => ResumableBytes > 0;

    /// <summary>
    /// Si le user n'a pas la license pour cette version : on grise le bouton
    /// Install/Reprendre sans masquer la version.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InstallButtonLabel))]
    [NotifyPropertyChangedFor(nameof(LicenseAllowsInstall))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private bool _licenseAllowsDownload = true;

    /// <summary>
    /// Alias of LicenseAllowsDownload; the attributes on that field raise its change notification
    /// as well.
    /// </summary>
    public bool LicenseAllowsInstall => LicenseAllowsDownload;

    /// <summary>
    /// Libellé dynamique du bouton Installer si une reprise est disponible :
    /// "↻ Reprendre (XX%)". Sinon simplement "⬇ Installer".
    /// </summary>
    public string InstallButtonLabel
    {
        get
        {
            // The license check comes first, so the locked label wins even when partial download
            // bytes exist.
            if (!LicenseAllowsDownload) return "🔒  License insuffisante";
            if (!HasResumableDownload) return "⬇  Installer";
            // With no manifest or a non-positive expected size there is no percentage, which also
            // avoids dividing by zero.
            if (Remote is null || Remote.Download.SizeBytes <= 0) return "↻  Reprendre";
            // Example: 52,428,800 resumable bytes of 104,857,600 gives 50, shown as "Reprendre
            // (50%)".
            var pct = (double)ResumableBytes / Remote.Download.SizeBytes * 100.0;
            return $"↻  Reprendre ({pct:0}%)";
        }
    }

    /// <summary>
    /// Every state change refreshes the dependent labels and flags and re-queries the three gated
    /// commands, so buttons enable and disable without manual notifications.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateLabel))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsInstalled))]
    [NotifyPropertyChangedFor(nameof(IsRemoteOnly))]
    [NotifyCanExecuteChangedFor(nameof(LaunchCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    [NotifyCanExecuteChangedFor(nameof(UninstallCommand))]
    private VersionRowState _state;

    [ObservableProperty]
    private double _progressPercent;

    /// <summary>Texte court dans la ligne "X Mo / Y Mo · 1.2 Mo/s".</summary>
    [ObservableProperty]
    private string _progressDetail;

    /// <summary>
    /// A positive value switches the install label to its resume form; it does not re-query
    /// InstallCommand, which depends only on State and license.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InstallButtonLabel))]
    [NotifyPropertyChangedFor(nameof(HasResumableDownload))]
    private long _resumableBytes;

    /// <summary>Indique que la version est sur le PC. InstalledIdle ou Uninstalling.</summary>
    public bool IsInstalled => State is VersionRowState.InstalledIdle or VersionRowState.Uninstalling;

    /// <summary>Indique que la version est sur le serveur, pas téléchargée.</summary>
    public bool IsRemoteOnly => State is VersionRowState.AvailableIdle;

    /// <summary>
    /// True in the three transitional states, the ones in which no command other than release notes
    /// and open folder is enabled.
    /// </summary>
    public bool IsBusy => State is VersionRowState.Downloading
        or VersionRowState.Installing
        or VersionRowState.Uninstalling;

    public string StateLabel => State switch
    {
        VersionRowState.InstalledIdle => "● Installée",
        VersionRowState.AvailableIdle => "○ Disponible",
        VersionRowState.Downloading => "⬇ Téléchargement…",
        VersionRowState.Installing => "📦 Installation…",
        VersionRowState.Uninstalling => "🗑 Suppression…",
        _ => string.Empty,
    };

    /// <summary>
    /// DateTime.MinValue means no date and shows a dash; otherwise the value is converted to local
    /// time and shown as day/month/year.
    /// </summary>
    public string PrimaryDate =>
        ReleasedAt > DateTime.MinValue
            ? ReleasedAt.ToLocalTime().ToString("dd/MM/yyyy")
            : "—";

    public string SizeDisplay => FormatSize(SizeBytes);

    /// <summary>Fabrique depuis une installation locale, optionnellement avec sa contrepartie remote.</summary>
    public static VersionRowViewModel ForInstalled(InstalledVersion installed, VersionManifest? remote)
        => new(
            version: installed.Version,
            releasedAt: remote?.ReleasedAt ?? installed.InstalledAt,
            executablePath: installed.ExecutablePath,
            folderPath: installed.FolderPath,
            sizeBytes: installed.SizeBytes,
            installed: installed,
            remote: remote,
            initialState: VersionRowState.InstalledIdle);

    /// <summary>Fabrique depuis un manifest distant uniquement (non installée).</summary>
    public static VersionRowViewModel ForRemote(VersionManifest remote)
        => new(
            version: remote.Version,
            releasedAt: remote.ReleasedAt,
            executablePath: string.Empty,
            folderPath: string.Empty,
            sizeBytes: remote.Download.SizeBytes,
            installed: null,
            remote: remote,
            initialState: VersionRowState.AvailableIdle);

    /// <summary>
    /// Reached only through ForInstalled, which starts in InstalledIdle and prefers the remote
    /// release date over the install date, and ForRemote, which starts in AvailableIdle with the
    /// download size and empty paths.
    /// </summary>
    private VersionRowViewModel(
        string version,
        DateTime releasedAt,
        string executablePath,
        string folderPath,
        long sizeBytes,
        InstalledVersion? installed,
        VersionManifest? remote,
        VersionRowState initialState)
    {
        Version = version;
        ReleasedAt = releasedAt;
        ExecutablePath = executablePath;
        FolderPath = folderPath;
        SizeBytes = sizeBytes;
        Installed = installed;
        Remote = remote;
        // Assigning the backing field rather than State raises no notifications while the object
        // is being built.
        _state = initialState;
    }

    /// <summary>Action à exécuter au clic sur bouton Install (téléchargement).</summary>
    public Action<VersionRowViewModel>? InstallHandler { get; set; }

    /// <summary>Action à exécuter au clic sur bouton Launch (démarrage).</summary>
    public Action<VersionRowViewModel>? LaunchHandler { get; set; }

    /// <summary>Action à exécuter au clic sur bouton Uninstall.</summary>
    public Action<VersionRowViewModel>? UninstallHandler { get; set; }

    /// <summary>Action à exécuter au clic sur bouton Release Notes.</summary>
    public Action<VersionRowViewModel>? ShowReleaseNotesHandler { get; set; }

    /// <summary>Action à exécuter au clic sur bouton Open Folder.</summary>
    public Action<VersionRowViewModel>? OpenFolderHandler { get; set; }

    /// <summary>
    /// Each command does nothing when its handler delegate is unset.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLaunch))]
    private void Launch() => LaunchHandler?.Invoke(this);

    private bool CanLaunch() => State == VersionRowState.InstalledIdle;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private void Install() => InstallHandler?.Invoke(this);

    /// <summary>
    /// A licensed row still stays disabled outside AvailableIdle, for example while Downloading.
    /// </summary>
    private bool CanInstall() => State == VersionRowState.AvailableIdle && LicenseAllowsDownload;

    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private void Uninstall() => UninstallHandler?.Invoke(this);

    private bool CanUninstall() => State == VersionRowState.InstalledIdle;

    /// <summary>
    /// Release notes and open folder have no CanExecute condition, so they stay enabled in every
    /// state.
    /// </summary>
    [RelayCommand]
    private void ShowReleaseNotes() => ShowReleaseNotesHandler?.Invoke(this);

    [RelayCommand]
    private void OpenFolder() => OpenFolderHandler?.Invoke(this);

    /// <summary>
    /// Divides by 1024 until the value drops below 1024. Example: 1,572,864 → 1536 → 1.5, giving
    /// "1.5 Mo" with the current culture's decimal separator.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        // Zero and negative sizes, including unknown ones, show a dash.
        if (bytes <= 0) return "—";
        string[] suffixes = ["o", "Ko", "Mo", "Go", "To"];
        var idx = 0;
        double val = bytes;
        // The loop stops at the last unit, so very large values remain in "To" with a number above
        // 1024.
        while (val >= 1024 && idx < suffixes.Length - 1) { val /= 1024; idx++; }
        return $"{val:0.#} {suffixes[idx]}";
    }
}

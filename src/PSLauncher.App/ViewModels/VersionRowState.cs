namespace PSLauncher.App.ViewModels;

/// <summary>Lifecycle d'une ligne dans la liste des versions.</summary>
public enum VersionRowState
{
    /// <summary>Installée et prête à lancer.</summary>
    InstalledIdle,

    /// <summary>Disponible sur le serveur mais pas téléchargée.</summary>
    AvailableIdle,

    /// <summary>Download en cours.</summary>
    Downloading,

    /// <summary>Extraction / finalisation en cours.</summary>
    Installing,

    /// <summary>Suppression en cours.</summary>
    Uninstalling,
}

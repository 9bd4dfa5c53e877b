/*
 * Displays an already validated licence. ResolveStyle maps the server status and entitlement date
 * to an icon, two texts and a colour pair for the header, and the constructor fills in the owner,
 * the dates and the machine ID. The deactivate button asks for confirmation, then clears the
 * licence through ILicenseService. The caller reads DeactivateRequested after the modal dialog
 * returns.
 */
using System;
using System.Windows;
using System.Windows.Media;
using PSLauncher.Core.Licensing;
using PSLauncher.Models;

namespace PSLauncher.App.Views;

/// <summary>
/// Dialog montrant le detail de la license activee, avec badge de statut
/// (valide / expirating / expire), info d'expiration, machine ID, bouton
/// desactiver.
/// </summary>
public partial class LicenseDetailsDialog : Window
{
    private readonly ILicenseService _licenseService;
    private readonly LicenseValidationResponse _license;

    /// <summary>True si l'utilisateur a clique sur "Desactiver la license".
    /// L'appelant doit alors declencher un re-affichage de l'onboarding.</summary>
    public bool DeactivateRequested { get; private set; }

    public LicenseDetailsDialog(ILicenseService licenseService, LicenseValidationResponse license)
    {
        _licenseService = licenseService;
        _license = license;
        InitializeComponent();

        // The foreground colour is reused for the header border, so the icon and the frame always
        // match.
        var (icon, title, subtitle, fg, headerBg) = ResolveStyle(license);
        StatusIconText.Text = icon;
        StatusIconText.Foreground = new SolidColorBrush(fg);
        StatusTitleText.Text = title;
        StatusSubtitleText.Text = subtitle;
        HeaderBorder.Background = new SolidColorBrush(headerBg);
        HeaderBorder.BorderBrush = new SolidColorBrush(fg);

        OwnerText.Text = license.OwnerName ?? "—";
        // The entitlement date is shown in local time, with weekday and month names from the
        // current culture; a missing date shows a dash.
        UntilText.Text = license.DownloadEntitlementUntil is DateTime until
            ? $"jusqu'au {until.ToLocalTime():dddd dd MMMM yyyy}"
            : "—";
        // Uses the issue date if present, otherwise the server time from the validation response,
        // otherwise a dash.
        IssuedText.Text = license.IssuedAt?.ToLocalTime().ToString("dd/MM/yyyy")
            ?? license.ServerTime?.ToLocalTime().ToString("dd/MM/yyyy")
            ?? "—";
        MachineIdText.Text = licenseService.GetMachineId();
    }

    private static (string icon, string title, string subtitle, Color fg, Color headerBg) ResolveStyle(LicenseValidationResponse l)
    {
        var until = l.DownloadEntitlementUntil;

        // Status strings are compared exactly and case-sensitively. Anything other than valid,
        // expired or revoked falls through to the unknown style, which shows the server message or
        // else the raw status.
        if (l.Status == "valid")
        {
            // Si expire dans < 30j, on met un badge "expire bientot" ambre.
            if (until is DateTime t && (t - DateTime.UtcNow).TotalDays < 30)
            {
                return ("⏰", "License valide", $"Expire bientôt — le {t.ToLocalTime():dd/MM/yyyy}",
                    Color.FromRgb(0xF5, 0x9E, 0x0B), Color.FromRgb(0x3A, 0x2A, 0x0E));
            }
            return ("✓", "License valide", "Téléchargements de nouvelles versions autorisés",
                Color.FromRgb(0x16, 0xA3, 0x4A), Color.FromRgb(0x0E, 0x2A, 0x1B));
        }
        if (l.Status == "expired")
        {
            return ("⚠", "License expirée",
                until is DateTime t ? $"Expirée le {t.ToLocalTime():dd/MM/yyyy}" : "Plus de téléchargements possibles",
                Color.FromRgb(0xEF, 0x44, 0x44), Color.FromRgb(0x2A, 0x14, 0x14));
        }
        if (l.Status == "revoked")
        {
            return ("🚫", "License révoquée", "Contacte GALNOLIO pour plus d'informations",
                Color.FromRgb(0xEF, 0x44, 0x44), Color.FromRgb(0x2A, 0x14, 0x14));
        }
        return ("❓", "License inconnue", l.Message ?? l.Status,
            Color.FromRgb(0xEF, 0x44, 0x44), Color.FromRgb(0x2A, 0x14, 0x14));
    }

    private void OnCopyMachineId(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw when another process holds the clipboard. Any exception is
        // swallowed, so a failed copy gives no feedback.
        try { Clipboard.SetText(MachineIdText.Text); } catch { }
    }

    private void OnDeactivate(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Désactiver la license sur cette machine ?\n\n" +
            "Tu pourras la réactiver plus tard avec ta clé. Les versions déjà " +
            "installées restent utilisables.",
            "Confirmer la désactivation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        // No is the default button, so pressing Enter alone leaves the licence untouched.
        if (result != MessageBoxResult.Yes) return;

        // Clear runs before the flag is set and the dialog closes, so it has completed by the time
        // the caller reads DeactivateRequested.
        _licenseService.Clear();
        DeactivateRequested = true;
        DialogResult = true;
        Close();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

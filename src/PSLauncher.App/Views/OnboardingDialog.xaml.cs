/*
 * Collects a licence key, validates it through ILicenseService, and caches the server response
 * when the key is usable. Valid and expired keys close the dialog with DialogResult true and
 * LicenseActivated set. Every other outcome keeps the dialog open with an error, so the user can
 * correct the key or choose Later.
 */
using System.Windows;
using PSLauncher.Core.Licensing;
using PSLauncher.Models;

namespace PSLauncher.App.Views;

/// <summary>
/// First-run dialog: asks for the license key.
/// </summary>
public partial class OnboardingDialog : Window
{
    private readonly ILicenseService _licenseService;

    public bool LicenseActivated { get; private set; }

    public OnboardingDialog(ILicenseService licenseService, string? prefilledKey = null)
    {
        _licenseService = licenseService;
        InitializeComponent();
        if (!string.IsNullOrEmpty(prefilledKey))
            KeyBox.Text = prefilledKey;
        // The prefilled key is selected before focusing, so typing replaces it immediately.
        KeyBox.SelectAll();
        KeyBox.Focus();
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        // Input is trimmed and upper-cased, so surrounding spaces and lower-case letters do not
        // change the key sent; a null Text becomes an empty string.
        var key = KeyBox.Text?.Trim().ToUpperInvariant() ?? string.Empty;
        // A key that still contains the placeholder groups from the format hint is rejected
        // locally, without contacting the server.
        if (string.IsNullOrEmpty(key) || key.Contains("XXXX"))
        {
            ShowStatus("Saisis une clé valide au format PRSRV-XXXX-XXXX-XXXX-XXXX.", isError: true);
            return;
        }

        // The button stays disabled during the await so a second validation cannot start; the
        // finally block re-enables it whatever the outcome.
        ActivateButton.IsEnabled = false;
        ShowStatus("Validation en cours…", isError: false);

        try
        {
            var response = await _licenseService.ValidateAsync(key);
            switch (response.Status)
            {
                case "valid":
                    _licenseService.SaveCached(key, response);
                    // If DownloadEntitlementUntil is null, the interpolated date part renders as
                    // an empty string.
                    ShowStatus($"License activée ({response.OwnerName}). " +
                               $"Téléchargements autorisés jusqu'au {response.DownloadEntitlementUntil:dd/MM/yyyy}.",
                               isError: false);
                    LicenseActivated = true;
                    DialogResult = true;
                    Close();
                    break;

                case "expired":
                    // On accepte la license mais on prévient (l'utilisateur peut encore
                    // utiliser les versions déjà téléchargées).
                    _licenseService.SaveCached(key, response);
                    ShowStatus($"License expirée le {response.DownloadEntitlementUntil:dd/MM/yyyy}. " +
                               "Tu peux toujours utiliser les versions déjà installées, mais plus en télécharger de nouvelles.",
                               isError: true);
                    LicenseActivated = true;   // on laisse passer quand même
                    DialogResult = true;
                    Close();
                    break;

                // Revoked, machine-limit and unknown statuses save nothing and leave
                // LicenseActivated false, so the dialog stays open for another try.
                case "revoked":
                    ShowStatus("Cette license a été révoquée. Contacte GALNOLIO.", isError: true);
                    break;

                case "machine_limit_exceeded":
                    ShowStatus(response.Message ?? "Cette license a atteint son nombre maximum de machines.", isError: true);
                    break;

                default:
                    ShowStatus(response.Message ?? "Clé de license inconnue.", isError: true);
                    break;
            }
        }
        catch (System.Exception ex)
        {
            // Exceptions from validation are caught here; otherwise they would escape this async
            // void handler to the dispatcher.
            ShowStatus($"Erreur de communication avec le serveur :\n{ex.Message}", isError: true);
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        LicenseActivated = false;
        DialogResult = false;
        Close();
    }

    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        // Errors use a fixed red brush; other messages use the theme's secondary text brush, which
        // must exist in the application resources.
        StatusText.Foreground = isError
            ? new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71))
            : (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brush.Text.Secondary");
    }
}

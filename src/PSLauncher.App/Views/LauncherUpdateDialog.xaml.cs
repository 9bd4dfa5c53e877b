/*
 * Shows the running and offered launcher versions with a readable download size, and records the
 * user's choice. After either button closes the window, UpdateRequested always matches
 * DialogResult.
 */
using System.Windows;
using PSLauncher.Models;

namespace PSLauncher.App.Views;

/// <summary>
/// Dialog offering a launcher update.
/// Displays version comparison + install size + 2 buttons.
/// </summary>
public partial class LauncherUpdateDialog : Window
{
    public bool UpdateRequested { get; private set; }

    public LauncherUpdateDialog(LauncherInfo info, string currentVersion)
    {
        InitializeComponent();
        VersionText.Text = $"v{currentVersion} → v{info.Version}";
        // A size of zero or less hides the size line instead of showing a placeholder.
        SizeText.Text = info.Download.SizeBytes > 0
            ? $"Taille : {FormatSize(info.Download.SizeBytes)}"
            : "";
    }

    private void OnUpdate(object sender, RoutedEventArgs e)
    {
        UpdateRequested = true;
        DialogResult = true;
        Close();
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        UpdateRequested = false;
        DialogResult = false;
        Close();
    }

    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "—";
        string[] units = ["o", "Ko", "Mo", "Go"];
        double s = bytes;
        int i = 0;
        // Divides by 1024 until the value drops below 1024 or reaches the largest unit. For
        // example, 1,572,864 bytes becomes 1536 Ko, then 1.5 Mo; anything larger than Go stays in
        // Go.
        while (s >= 1024 && i < units.Length - 1) { s /= 1024; i++; }
        return $"{s:0.#} {units[i]}";
    }
}

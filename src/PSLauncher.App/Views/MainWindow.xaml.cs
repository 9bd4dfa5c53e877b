/*
 * Code-behind for the main window's custom title bar. Minimize, maximize/restore and close act
 * directly on the window, and one button opens its own context menu beneath itself.
 */
using System.Windows;
using System.Windows.Controls;
using PSLauncher.App.ViewModels;

namespace PSLauncher.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnMoreMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.ContextMenu is { } menu)
        {
            // Setting the button as placement target anchors the menu under the button rather than
            // at the pointer when it is opened by a left click.
            menu.PlacementTarget = b;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    // ─── Window chrome buttons (custom title bar) ────────────────────────
    private void OnMinimizeClick(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void OnMaxRestoreClick(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    private void OnCloseClick(object sender, RoutedEventArgs e)
        => Close();
}

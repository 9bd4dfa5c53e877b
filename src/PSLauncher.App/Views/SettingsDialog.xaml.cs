/*
 * Hosts the settings view model as DataContext. Save runs the view model's SaveCommand and then
 * closes with DialogResult true; Cancel closes with false without running any command.
 */
using System.Windows;
using PSLauncher.App.ViewModels;

namespace PSLauncher.App.Views;

/// <summary>
/// Settings dialog. Bound to SettingsViewModel via DataContext.
/// </summary>
public partial class SettingsDialog : Window
{
    private readonly SettingsViewModel _vm;

    public SettingsDialog(SettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        _vm.SaveCommand.Execute(null);
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

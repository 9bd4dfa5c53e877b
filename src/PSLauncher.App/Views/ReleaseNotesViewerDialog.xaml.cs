/*
 * Shows one version's release notes. The Markdown is converted and themed once, in the
 * constructor, and exposed together with the title text through an anonymous DataContext.
 */
using System.Windows;
using Markdig;
using Markdig.Wpf;

namespace PSLauncher.App.Views;

/// <summary>
/// Shows the release notes of a version, rendered from Markdown.
/// </summary>
public partial class ReleaseNotesViewerDialog : Window
{
    public ReleaseNotesViewerDialog(string version, string releaseNotesMarkdown)
    {
        InitializeComponent();
        // Anonymous type properties are read-only, so the title and document stay fixed for the
        // dialog's lifetime.
        DataContext = new
        {
            Title = $"Notes de version — v{version}",
            ReleaseNotesDocument = MarkdownTheming.BuildThemedDocument(releaseNotesMarkdown),
        };
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

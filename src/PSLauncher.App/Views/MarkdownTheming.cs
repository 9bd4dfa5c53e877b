/*
 * Turns Markdown text into a WPF FlowDocument, then walks every block and inline it produced and
 * overwrites colours, font and spacing with brushes from the application resources.
 * BuildThemedDocument does the conversion and always finishes with ApplyDarkTheme. ApplyToBlock
 * recurses through sections, lists and table cells, and passes each paragraph's inlines to
 * ApplyToInline, which recurses through spans and hyperlinks.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Wpf;

namespace PSLauncher.App.Views;

/// <summary>
/// Markdown -> FlowDocument with our dark theme.
/// Uses Markdig.Wpf which emits a FlowDocument directly.
/// </summary>
internal static class MarkdownTheming
{
    /// <summary>
    /// Convert Markdown source to a themed FlowDocument.
    /// </summary>
    public static FlowDocument BuildThemedDocument(string markdown)
    {
        // A new pipeline is built on every call; UseSupportedExtensions enables the extension set
        // that Markdig.Wpf can render.
        var pipeline = new MarkdownPipelineBuilder()
            .UseSupportedExtensions()
            .Build();

        FlowDocument doc;
        try
        {
            doc = Markdig.Wpf.Markdown.ToFlowDocument(markdown, pipeline);
        }
        catch
        {
            // Fallback: error-tolerant render as a single paragraph (no markdown).
            doc = new FlowDocument(new Paragraph(new Run(markdown)));
        }

        ApplyDarkTheme(doc);
        return doc;
    }

    /// <summary>
    /// Force our theme colors on every block/inline regardless of what Markdig
    /// (or the user's markdown) chose. After this, no element has a hardcoded
    /// dark color that fails to render against our dark background.
    /// </summary>
    public static void ApplyDarkTheme(FlowDocument doc)
    {
        // FindResource throws if a key is missing, so these five keys must exist in the
        // application resources and Application.Current must be set before this runs.
        var bgCard       = (Brush)System.Windows.Application.Current.FindResource("Brush.Bg.Card");
        var fg           = (Brush)System.Windows.Application.Current.FindResource("Brush.Text.Primary");
        var fgSecondary  = (Brush)System.Windows.Application.Current.FindResource("Brush.Text.Secondary");
        var border       = (Brush)System.Windows.Application.Current.FindResource("Brush.Border");
        var accent       = (Brush)System.Windows.Application.Current.FindResource("Brush.Accent");

        // A transparent background lets the hosting control's own background show through; zero
        // PagePadding removes the FlowDocument's default page margin.
        doc.Background  = Brushes.Transparent;
        doc.Foreground  = fg;
        doc.FontFamily  = new FontFamily("Segoe UI");
        doc.FontSize    = 13;
        doc.LineHeight  = 20;
        doc.PagePadding = new Thickness(0);

        foreach (var block in doc.Blocks.ToList())
        {
            ApplyToBlock(block, fg, fgSecondary, border, accent, bgCard);
        }
    }

    private static void ApplyToBlock(Block block, Brush fg, Brush fgSecondary, Brush border, Brush accent, Brush bg)
    {
        // Every block gets the primary foreground and a transparent background; block types not
        // matched below receive only these two settings.
        block.Foreground = fg;
        block.Background = Brushes.Transparent;

        switch (block)
        {
            case Paragraph p:
                foreach (var inline in p.Inlines.ToList())
                    ApplyToInline(inline, fg, fgSecondary, accent);
                break;

            case Section s:
                foreach (var b in s.Blocks.ToList())
                    ApplyToBlock(b, fg, fgSecondary, border, accent, bg);
                break;

            case List list:
                // Each list item is themed, then its nested blocks recurse, so nested lists of any
                // depth get the same colours.
                foreach (var item in list.ListItems.ToList())
                {
                    item.Foreground = fg;
                    foreach (var b in item.Blocks.ToList())
                        ApplyToBlock(b, fg, fgSecondary, border, accent, bg);
                }
                break;

            case Table table:
                foreach (var rg in table.RowGroups.ToList())
                    foreach (var row in rg.Rows.ToList())
                        foreach (var cell in row.Cells.ToList())
                        {
                            // Each cell also gets the theme border brush; brushes at the table and
                            // row level are left unchanged.
                            cell.Foreground = fg;
                            cell.BorderBrush = border;
                            foreach (var b in cell.Blocks.ToList())
                                ApplyToBlock(b, fg, fgSecondary, border, accent, bg);
                        }
                break;
        }
    }

    private static void ApplyToInline(Inline inline, Brush fg, Brush fgSecondary, Brush accent)
    {
        inline.Foreground = fg;
        // Hyperlink derives from Span in WPF, so this case must stay ahead of the Span case, or
        // links would lose their accent colour.
        switch (inline)
        {
            case Hyperlink link:
                link.Foreground = accent;
                // Hyperlink inlines children — re-theme
                foreach (var child in link.Inlines.ToList())
                    ApplyToInline(child, accent, fgSecondary, accent);
                break;

            case Span span:
                foreach (var child in span.Inlines.ToList())
                    ApplyToInline(child, fg, fgSecondary, accent);
                break;
        }
    }
}

/*
 * Modal review dialog that lets the user page through each support bundle entry before choosing to
 * save. The combo box lists entry names in the same order as preview.Entries, so its selected
 * index also indexes the entries. Every change of entry or page goes through RenderPage, which
 * clamps the page and then fills the text box, the label and the button states. The dialog result
 * is true from Save and false from Cancel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using MelbeFen.Platform;

namespace MelbeFen.Free;

/// <summary>
/// Explicit, modal review step before diagnostics are saved as a ZIP.
/// Large entries are paged so only one page of text is shown at a time.
/// </summary>
internal sealed class SupportBundlePreviewWindow : Window
{
    private const int PageCharacters = 8192;

    private readonly ComboBox _entries;
    private readonly TextBox _text;
    private readonly TextBlock _pageLabel;
    private readonly Button _previous;
    private readonly Button _next;
    private readonly SupportBundlePreview _preview;
    /// <summary>
    /// Zero-based page within the selected entry. The buttons move it without bounds checks, and
    /// RenderPage pulls it back into range.
    /// </summary>
    private int _page;

    internal SupportBundlePreviewWindow(SupportBundlePreview preview)
    {
        _text = new TextBox
        {
            Name = "SupportPreviewText",
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        _pageLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _previous = new Button { Name = "SupportPreviewPrevious", Content = "Previous page" };
        _next = new Button { Name = "SupportPreviewNext", Content = "Next page" };
        _preview = preview;

        Title = "Review support log";
        Width = 780;
        Height = 580;
        MinWidth = 500;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _entries = new ComboBox
        {
            Name = "SupportPreviewEntries",
            ItemsSource = preview.Entries.Select(entry => entry.Name).ToArray(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _entries.SelectionChanged += (_, _) =>
        {
            // A newly chosen entry always opens at its first page.
            _page = 0;
            RenderPage();
        };
        _previous.Click += (_, _) =>
        {
            _page--;
            RenderPage();
        };
        _next.Click += (_, _) =>
        {
            _page++;
            RenderPage();
        };
        var save = new Button { Name = "SupportPreviewSave", Content = "Save ZIP…" };
        var cancel = new Button { Name = "SupportPreviewCancel", Content = "Cancel" };
        save.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);

        // The intro text stays in the default row 0. The entry list is placed in row 1 here, and
        // the other rows are set through their Grid.RowProperty initializers.
        Grid.SetRow(_entries, 1);
        Content = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            RowSpacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Review the exact diagnostic snapshot before saving. It contains technical events and system details; no audio, playlists, preferences, or license files. Nothing is sent automatically. Sharing requires a separate manual action after your review.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                _entries,
                new ScrollViewer { Content = _text, [Grid.RowProperty] = 2 },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    [Grid.RowProperty] = 3,
                    Children = { _previous, _next, _pageLabel }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    [Grid.RowProperty] = 4,
                    Children = { cancel, save }
                }
            }
        };
        // Set after the layout is built, so the SelectionChanged it raises renders the first page
        // of the first entry.
        _entries.SelectedIndex = 0;
    }

    private void RenderPage()
    {
        // When no entry is selected there is nothing to show, so the text and buttons are left as
        // they are.
        if (_entries.SelectedIndex < 0)
        {
            return;
        }
        var contents = _preview.Entries[_entries.SelectedIndex].Contents;
        // Rounded-up page count with a floor of one: 20000 characters give (20000 + 8191) / 8192 =
        // 3 pages, and empty contents still count as one page.
        var pages = Math.Max(1, (contents.Length + PageCharacters - 1) / PageCharacters);
        _page = Math.Clamp(_page, 0, pages - 1);
        var start = _page * PageCharacters;
        // The last page is shorter. On page 3 of that example, start is 16384 and length is
        // min(8192, 3616) = 3616. For empty contents, start and length are both 0.
        var length = Math.Min(PageCharacters, contents.Length - start);
        _text.Text = contents.Substring(start, length);
        _pageLabel.Text = $"Page {_page + 1} of {pages}. ZIP contains the complete snapshot.";
        _previous.IsEnabled = _page > 0;
        _next.IsEnabled = _page + 1 < pages;
    }
}

/*
 * Shows a support bundle's entries by name and displays the selected entry's text one fixed-size
 * page at a time. The window closes with a result of true for save and false for cancel. Picking
 * an entry resets the page to the first one. The previous and next buttons move the page by one.
 * RenderPage then clamps the page and updates the text, the label and both buttons.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace MelbeFen.Desktop;

/// <summary>
/// Shows the exact support-bundle contents before an explicit manual save.
/// </summary>
internal sealed class SupportBundlePreviewWindow : Window
{
    /// <summary>
    /// 8 * 1024 = 8192 characters per page, so a 20,000-character entry splits into (20000 + 8191)
    /// / 8192 = 3 pages.
    /// </summary>
    private const int PageCharacters = 8 * 1024;
    private readonly ComboBox _entries;
    private readonly TextBox _text;
    private readonly TextBlock _pageLabel;
    private readonly Button _previous;
    private readonly Button _next;
    private readonly MelbeFen.Platform.SupportBundlePreview _preview;
    /// <summary>
    /// This is a zero-based page index that the buttons can push out of range; RenderPage clamps it
    /// before use.
    /// </summary>
    private int _page;

    internal SupportBundlePreviewWindow(MelbeFen.Platform.SupportBundlePreview preview)
    {
        _text = new TextBox { Name = "SupportPreviewText", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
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
        // The items are only the entry names, in the same order as preview.Entries, so
        // SelectedIndex also indexes preview.Entries in RenderPage.
        _entries = new ComboBox { Name = "SupportPreviewEntries", ItemsSource = preview.Entries.Select(entry => entry.Name).ToArray(), HorizontalAlignment = HorizontalAlignment.Stretch };
        _entries.SelectionChanged += (_, _) => { _page = 0; RenderPage(); };
        _previous.Click += (_, _) => { _page--; RenderPage(); };
        _next.Click += (_, _) => { _page++; RenderPage(); };
        var save = new Button { Name = "SupportPreviewSave", Content = "Save ZIP…" };
        var cancel = new Button { Name = "SupportPreviewCancel", Content = "Cancel" };
        // The window result is true for save and false for cancel; saving itself happens outside
        // this class.
        save.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);
        var root = new Grid { Margin = new Avalonia.Thickness(16), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"), RowSpacing = 10 };
        root.Children.Add(new TextBlock
        {
            Text = "Review the exact diagnostic snapshot before saving. It contains technical events and system details; no audio, playlists, preferences, or license files. Nothing is sent automatically. Sharing requires a separate manual action after your review.",
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetRow(_entries, 1);
        root.Children.Add(_entries);
        var viewer = new ScrollViewer { Content = _text };
        Grid.SetRow(viewer, 2);
        root.Children.Add(viewer);
        var navigation = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        navigation.Children.Add(_previous);
        navigation.Children.Add(_next);
        navigation.Children.Add(_pageLabel);
        Grid.SetRow(navigation, 3);
        root.Children.Add(navigation);
        var commands = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        commands.Children.Add(cancel);
        commands.Children.Add(save);
        Grid.SetRow(commands, 4);
        root.Children.Add(commands);
        Content = root;
        // Selecting an entry fires SelectionChanged, so this must come after every control
        // RenderPage touches has been created. RenderPage does nothing while no entry is selected.
        _entries.SelectedIndex = 0;
    }

    private void RenderPage()
    {
        if (_entries.SelectedIndex < 0) return;
        var selected = _preview.Entries[_entries.SelectedIndex].Contents;
        // This is ceiling division with a floor of one page, so an empty entry still has page 0
        // and the clamp's upper bound never drops to -1.
        var pages = Math.Max(1, (selected.Length + PageCharacters - 1) / PageCharacters);
        _page = Math.Clamp(_page, 0, pages - 1);
        var start = _page * PageCharacters;
        // Min trims the last page: for 20,000 characters, page 3 starts at 16384 and takes 3616
        // characters. An empty entry yields an empty string.
        _text.Text = selected.Substring(start, Math.Min(PageCharacters, selected.Length - start));
        _pageLabel.Text = $"Page {_page + 1} of {pages}. ZIP contains the complete snapshot.";
        _previous.IsEnabled = _page > 0;
        // Next is disabled on the last page, and Previous is disabled on the first.
        _next.IsEnabled = _page + 1 < pages;
    }
}

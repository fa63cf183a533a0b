/*
 * Shows the browser store's bookmarks, history and download records in three tabs, narrowed by a
 * search box. Render rebuilds all three lists from the store on load, on each search edit, on a
 * tab switch, and after any remove or clear; it ends by calling UpdateActions, which retargets the
 * one clear button and the count line to the selected tab. Choosing a bookmark or history row
 * passes its URL to the open callback and closes the window. Tab positions are treated as
 * LibrarySection values in both directions, so the tab order has to line up with that enum.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrineVik.Browser;

public sealed class LibraryWindow : Window
{
    private readonly BrowserDataStore store;
    /// <summary>
    /// Receives the URL of the row the user picks; it is called just before this window closes.
    /// </summary>
    private readonly Action<string> open;
    private readonly TabControl tabs = new();
    private readonly TextBox search = new();
    private readonly ListBox bookmarks = List();
    private readonly ListBox history = List();
    private readonly ListBox downloads = List();
    private readonly TextBlock summary = new();
    private readonly Button clear = new();

    public LibraryWindow(BrowserDataStore store, Action<string> open, LibrarySection section = LibrarySection.Bookmarks)
    {
        this.store = store;
        this.open = open;
        Title = "Library — BrineVik Browser";
        Width = 860; Height = 620; MinWidth = 620; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        Background = Brush("#071321");

        var grid = new Grid { Margin = new Thickness(22, 18, 22, 18) };
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = new GridLength(300) });
        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock { Text = "Your library", FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Brush("#F2F7FF") });
        titleStack.Children.Add(new TextBlock { Text = "Search and manage local bookmarks, history, and download records.", FontSize = 13, Foreground = Brush("#8FA4BD"), Margin = new Thickness(0, 4, 0, 0) });
        search.Padding = new Thickness(12, 9, 12, 9);
        search.Margin = new Thickness(16, 4, 0, 0);
        search.VerticalAlignment = VerticalAlignment.Center;
        search.FontSize = 14;
        search.ToolTip = "Search titles, addresses, and downloaded file names";
        AutomationProperties.SetName(search, "Search your library");
        // Every edit rebuilds all three lists, not only the visible tab, so switching tabs later
        // already shows filtered results.
        search.TextChanged += (_, _) => Render();
        Grid.SetColumn(search, 1);
        header.Children.Add(titleStack);
        header.Children.Add(search);

        var actionRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        actionRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        actionRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        summary.Foreground = Brush("#8FA4BD"); summary.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(summary, "Library item count");
        clear.Padding = new Thickness(13, 7, 13, 7); clear.Background = Brush("#102A3E"); clear.Foreground = Brush("#DCEBFA"); clear.BorderBrush = Brush("#31506B");
        clear.Click += (_, _) => ClearSelectedSection();
        Grid.SetColumn(clear, 1);
        actionRow.Children.Add(summary); actionRow.Children.Add(clear);
        Grid.SetRow(actionRow, 1);

        tabs.Background = Brushes.Transparent;
        tabs.BorderBrush = Brush("#27405A");
        AutomationProperties.SetName(tabs, "Bookmarks, history, and downloads");
        tabs.Items.Add(new TabItem { Header = "Bookmarks", Content = bookmarks });
        tabs.Items.Add(new TabItem { Header = "History", Content = history });
        tabs.Items.Add(new TabItem { Header = "Downloads", Content = downloads });
        // SelectionChanged bubbles up from the ListBoxes inside the tabs, so the source check
        // keeps a click on a list row from triggering a rebuild.
        tabs.SelectionChanged += (_, e) => { if (e.OriginalSource == tabs) Render(); };
        // Opens on the requested section; the cast back in UpdateActions and ClearSelectedSection
        // relies on the same index-to-enum match.
        tabs.SelectedIndex = (int)section;
        Grid.SetRow(tabs, 2);

        grid.Children.Add(header);
        grid.Children.Add(actionRow);
        grid.Children.Add(tabs);
        Content = grid;
        // Guarantees one full render once the window is shown, whatever the tab selection above
        // did.
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        // Trimmed so a stray space does not filter out every row, while a whitespace-only box
        // still counts as no search.
        var query = search.Text.Trim();
        bookmarks.Items.Clear();
        history.Items.Clear();
        downloads.Items.Clear();

        // Each row's remove delegate captures its own item and deletes by URL.
        foreach (var item in store.Bookmarks.Where(item => Matches(query, item.Title, item.Url)))
            bookmarks.Items.Add(LinkRow(item.Title, item.Url, item.CreatedAt, "bookmark", () => store.RemoveBookmark(item.Url)));
        foreach (var item in store.History.Where(item => Matches(query, item.Title, item.Url)))
            history.Items.Add(LinkRow(item.Title, item.Url, item.VisitedAt, "history entry", () => store.RemoveHistory(item.Url)));
        // Downloads match on file name, full path, state text or source URL, so searching a site
        // name finds files fetched from it.
        foreach (var item in store.Downloads.Where(item => Matches(query, Path.GetFileName(item.FilePath), item.FilePath, item.State, item.Url)))
            downloads.Items.Add(DownloadRow(item));

        // Placeholders go in only after filtering, so a list holds either matching rows or a
        // single message line.
        AddEmptyState(bookmarks, query, "bookmarks");
        AddEmptyState(history, query, "history entries");
        AddEmptyState(downloads, query, "download records");
        UpdateActions();
    }

    /// <summary>
    /// The bool returned by remove is ignored; the lists are rebuilt either way.
    /// </summary>
    private Border LinkRow(string title, string url, DateTimeOffset date, string kind, Func<bool> remove)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F2F7FF"), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = url, FontSize = 12, Foreground = Brush("#8FA4BD"), Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        // "g" gives the current culture's short date plus short time.
        text.Children.Add(new TextBlock { Text = date.LocalDateTime.ToString("g"), FontSize = 11, Foreground = Brush("#647C96"), Margin = new Thickness(0, 3, 0, 0) });
        // This local shadows the open field, which is why the click handler below calls this.open.
        var open = new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14, 10, 14, 10), Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = url };
        AutomationProperties.SetName(open, $"Open {title}");
        // The URL is handed over first, then the window closes.
        open.Click += (_, _) => { this.open(url); Close(); };
        var delete = ActionButton("Remove", $"Remove {kind}: {title}");
        delete.Click += (_, _) => { remove(); Render(); };
        Grid.SetColumn(delete, 1);
        row.Children.Add(open); row.Children.Add(delete);
        return Card(row);
    }

    private Border DownloadRow(DownloadEntry entry)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var text = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
        var name = Path.GetFileName(entry.FilePath);
        text.Children.Add(new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F2F7FF"), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = entry.FilePath, FontSize = 12, Foreground = Brush("#8FA4BD"), Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = $"{entry.State} · {entry.StartedAt.LocalDateTime:g}", FontSize = 11, Foreground = Brush("#647C96"), Margin = new Thickness(0, 3, 0, 0) });
        var remove = ActionButton("Remove", $"Remove download record: {name}");
        remove.Click += (_, _) => { store.RemoveDownload(entry.FilePath); Render(); };
        Grid.SetColumn(remove, 1);
        row.Children.Add(text); row.Children.Add(remove);
        return Card(row);
    }

    private void UpdateActions()
    {
        // Counts are the store's totals, not the filtered rows, so with a search active the line
        // reads, for example, "12 saved items · filtered" even if two rows show.
        var (name, count) = (LibrarySection)tabs.SelectedIndex switch
        {
            LibrarySection.History => ("Clear history", store.History.Count),
            LibrarySection.Downloads => ("Clear download list", store.Downloads.Count),
            _ => ("Clear bookmarks", store.Bookmarks.Count),
        };
        clear.Content = name;
        // An empty section disables clearing, so the confirmation dialog never appears for
        // nothing.
        clear.IsEnabled = count > 0;
        AutomationProperties.SetName(clear, name);
        // N0 adds group separators, so 1200 shows as "1,200 saved items" in an English culture,
        // and a count of 1 drops the plural s.
        summary.Text = $"{count:N0} saved item{(count == 1 ? "" : "s")}{(string.IsNullOrWhiteSpace(search.Text) ? "" : " · filtered")}";
    }

    private void ClearSelectedSection()
    {
        // The first arm is cast to Action so the switch has a type; the other method groups
        // convert to it.
        var (name, action) = (LibrarySection)tabs.SelectedIndex switch
        {
            LibrarySection.History => ("browsing history", (Action)store.ClearHistory),
            LibrarySection.Downloads => ("download records", store.ClearDownloads),
            _ => ("bookmarks", store.ClearBookmarks),
        };
        // Any answer other than Yes leaves the store untouched.
        if (MessageBox.Show(this, $"Clear all {name} from this browser profile? This cannot be undone.", $"Clear {name}", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        action();
        Render();
    }

    /// <summary>
    /// Static because the list fields call it from their initializers, where instance members are
    /// not allowed.
    /// </summary>
    private static ListBox List()
    {
        var list = new ListBox();
        list.BorderThickness = new Thickness(0);
        list.Margin = new Thickness(8);
        list.Background = Brushes.Transparent;
        return list;
    }

    private static Border Card(UIElement content) => new()
    {
        Child = content,
        Background = Brush("#0D1B2D"),
        BorderBrush = Brush("#27405A"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(9),
        Margin = new Thickness(2, 3, 2, 3)
    };

    private static Button ActionButton(string text, string accessibleName)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(11, 7, 11, 7),
            Margin = new Thickness(8),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("#DCEBFA"),
            Background = Brush("#132942"),
            BorderBrush = Brush("#365471")
        };
        AutomationProperties.SetName(button, accessibleName);
        return button;
    }

    /// <summary>
    /// A blank query matches everything; otherwise any non-null value containing the query,
    /// ignoring case, matches, so "git" matches a title "GitHub", and null values never match.
    /// </summary>
    private static bool Matches(string query, params string?[] values) => string.IsNullOrWhiteSpace(query) || values.Any(value => value?.Contains(query, StringComparison.OrdinalIgnoreCase) == true);

    private static void AddEmptyState(ItemsControl list, string query, string name)
    {
        // Runs after rows are added, so a non-empty list is left alone.
        if (list.Items.Count > 0) return;
        list.Items.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(query) ? $"No {name} yet." : $"No {name} match this search.",
            Margin = new Thickness(16),
            Foreground = Brush("#8FA4BD")
        });
    }

    /// <summary>
    /// Parses a color string such as "#071321" into a new brush on each call; the strings passed
    /// here are assumed to parse, given the null-forgiving operator.
    /// </summary>
    private static Brush Brush(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;
}

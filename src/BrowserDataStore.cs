/*
 * Holds bookmarks, history and downloads in memory. They are loaded once from one JSON file and
 * rewritten whole by Save after each removal that matched and after each clear. The public lists
 * are read-only views of the same lists, so callers see changes at once.
 */
using System.IO;
using System.Text.Json;

namespace BrineVik.Browser;

public sealed class BrowserDataStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string path;
    private readonly List<BookmarkEntry> bookmarks = [];
    private readonly List<HistoryEntry> history = [];
    private readonly List<DownloadEntry> downloads = [];

    public BrowserDataStore(string path)
    {
        this.path = path;
        // A missing file leaves all three lists empty, and nothing is written until a change.
        if (!File.Exists(path)) return;
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        bookmarks = Read<BookmarkEntry>(document, "bookmarks");
        history = Read<HistoryEntry>(document, "history");
        downloads = Read<DownloadEntry>(document, "downloads");
    }

    public IReadOnlyList<BookmarkEntry> Bookmarks => bookmarks;
    public IReadOnlyList<HistoryEntry> History => history;
    public IReadOnlyList<DownloadEntry> Downloads => downloads;

    public bool RemoveBookmark(string url) => Remove(bookmarks, entry => entry.Url == url);
    public bool RemoveHistory(string url) => Remove(history, entry => entry.Url == url);
    public void RemoveDownload(string filePath) => Remove(downloads, entry => entry.FilePath == filePath);

    public void ClearBookmarks() => Clear(bookmarks);
    public void ClearHistory() => Clear(history);
    public void ClearDownloads() => Clear(downloads);

    /// <summary>
    /// A JSON null property yields null, which ?? [] turns into an empty list; a missing property
    /// makes GetProperty throw.
    /// </summary>
    private static List<T> Read<T>(JsonDocument document, string name) => document.RootElement.GetProperty(name).Deserialize<List<T>>(JsonOptions) ?? [];

    private bool Remove<T>(List<T> list, Predicate<T> match)
    {
        // Writes only when something matched; RemoveAll drops every entry with that key,
        // duplicates included.
        if (list.RemoveAll(match) == 0) return false;
        Save();
        return true;
    }

    private void Clear<T>(List<T> list)
    {
        list.Clear();
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(new { bookmarks, history, downloads }, JsonOptions));
    }
}

/*
 * Tests the store against a fresh temporary folder holding a fixture file with two bookmarks, two
 * history entries and two downloads, which is deleted again after each test. Each change test
 * opens a second store on the same path, so its assertions check what reached disk rather than the
 * in-memory lists.
 */
namespace BrineVik.Browser.Tests;

public sealed class BrowserDataStoreTests : IDisposable
{
    /// <summary>
    /// A random name per instance keeps tests from sharing files, since each test gets its own
    /// instance.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string path;

    public BrowserDataStoreTests()
    {
        path = Path.Combine(folder, "library.json");
        Directory.CreateDirectory(folder);
        // Keys are camelCase to match the store's naming policy; the doubled backslashes are JSON
        // escapes, so file paths read as C:\Downloads\a.zip.
        File.WriteAllText(path, """
            {"bookmarks":[{"title":"News","url":"https://news.example/","createdAt":"2026-12-01T09:00:00+00:00"},
                          {"title":"Mail","url":"https://mail.example/","createdAt":"2026-12-02T09:00:00+00:00"}],
             "history":[{"title":"News","url":"https://news.example/","visitedAt":"2026-12-03T09:00:00+00:00"},
                        {"title":"Maps","url":"https://maps.example/","visitedAt":"2026-12-04T09:00:00+00:00"}],
             "downloads":[{"url":"https://files.example/a.zip","filePath":"C:\\Downloads\\a.zip","state":"Completed","startedAt":"2026-12-05T09:00:00+00:00"},
                          {"url":"https://files.example/b.zip","filePath":"C:\\Downloads\\b.zip","state":"Failed","startedAt":"2026-12-06T09:00:00+00:00"}]}
            """);
    }

    /// <summary>
    /// Recursive delete also removes any file a test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void Opens_the_profile_file()
    {
        var store = new BrowserDataStore(path);

        Assert.Equal(["https://news.example/", "https://mail.example/"], store.Bookmarks.Select(entry => entry.Url));
        Assert.Equal("Maps", store.History[1].Title);
        Assert.Equal(new DateTimeOffset(2026, 12, 6, 9, 0, 0, TimeSpan.Zero), store.Downloads[1].StartedAt);
        Assert.Equal("Failed", store.Downloads[1].State);
    }

    [Fact]
    public void RemoveBookmark_removes_the_url_and_writes_the_file()
    {
        var store = new BrowserDataStore(path);

        Assert.True(store.RemoveBookmark("https://news.example/"));
        // An unknown address returns false and leaves the file as the first removal wrote it.
        Assert.False(store.RemoveBookmark("https://unknown.example/"));
        Assert.Equal("https://mail.example/", Assert.Single(new BrowserDataStore(path).Bookmarks).Url);
    }

    [Fact]
    public void ClearHistory_empties_history_only()
    {
        new BrowserDataStore(path).ClearHistory();

        var reopened = new BrowserDataStore(path);
        Assert.Empty(reopened.History);
        Assert.Equal(2, reopened.Bookmarks.Count);
        Assert.Equal(2, reopened.Downloads.Count);
    }

    [Fact]
    public void RemoveDownload_removes_by_file_path()
    {
        // The C# escapes yield the same text as the fixture's JSON escapes, so the exact match
        // finds a.zip.
        new BrowserDataStore(path).RemoveDownload("C:\\Downloads\\a.zip");

        Assert.Equal("https://files.example/b.zip", Assert.Single(new BrowserDataStore(path).Downloads).Url);
    }

    [Fact]
    public void A_missing_file_gives_an_empty_store()
    {
        var store = new BrowserDataStore(Path.Combine(folder, "none.json"));

        Assert.Empty(store.Bookmarks);
        Assert.Empty(store.History);
        Assert.Empty(store.Downloads);
    }
}

// Stand-in for the browser's tabs (a WebView2 renderer, not in this repo): an opened address goes to the system's default browser.
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace BrineVik.Browser;

public static class Program
{
    /// <summary>
    /// WPF needs the UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineVik", "Browser", "library.json");
        var store = new BrowserDataStore(path);
        // UseShellExecute hands the URL to its registered handler instead of running it.
        new Application().Run(new LibraryWindow(store, url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })));
    }
}

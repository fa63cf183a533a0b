/*
 * Immutable download record; the store removes entries by FilePath match.
 */
namespace BrineVik.Browser;

public sealed record DownloadEntry(string Url, string FilePath, string State, DateTimeOffset StartedAt);

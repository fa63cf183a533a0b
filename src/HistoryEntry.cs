/*
 * Immutable visited-page record; the store removes entries matching Url exactly.
 */
namespace BrineVik.Browser;

public sealed record HistoryEntry(string Title, string Url, DateTimeOffset VisitedAt);

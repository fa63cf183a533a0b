/*
 * Immutable bookmark record holding a title, address and creation time.
 */
namespace BrineVik.Browser;

public sealed record BookmarkEntry(string Title, string Url, DateTimeOffset CreatedAt);

/*
 * Three sections with implicit values 0, 1 and 2 in declaration order.
 */
namespace BrineVik.Browser;

public enum LibrarySection
{
    Bookmarks,
    History,
    Downloads
}

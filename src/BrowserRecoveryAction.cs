/*
 * Four named choices, running from only observing through reloading a tab to recreating the
 * browser.
 */
namespace BrineVik.Browser;

public enum BrowserRecoveryAction
{
    ObserveOnly,
    ReloadTab,
    AskToReloadTab,
    RecreateBrowser
}

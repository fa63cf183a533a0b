/*
 * Result codes with fixed numeric values: zero for ready, and failures numbered 21 to 23.
 */
namespace BrineVik.Browser;

public enum BrowserReleaseProbeCode
{
    Ready = 0,
    RuntimeMissing = 21,
    AssetsMissing = 22,
    RuntimeProbeFailed = 23
}

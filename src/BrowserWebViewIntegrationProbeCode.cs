/*
 * Result codes where zero means ready and failures run consecutively from 31 to 41, because each
 * member without a value takes the previous value plus one.
 */
namespace BrineVik.Browser;

public enum BrowserWebViewIntegrationProbeCode
{
    Ready = 0,
    AssetsMissing = 31,
    RuntimeMissing,
    InitializationFailed,
    SecurityConfigurationFailed,
    NavigationFailed,
    PermissionWriteFailed,
    PermissionEnumerationFailed,
    PermissionResetFailed,
    CleanupFailed,
    TimedOut,
    BrandingVerificationFailed
}

/*
 * Verification code plus an optional manifest that defaults to null.
 */
namespace BrineVik.Browser;

public sealed record UpdateVerificationResult(UpdateVerificationCode Code, BrowserUpdateManifest? Manifest = null);

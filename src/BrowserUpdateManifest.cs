/*
 * Immutable update description: version, package address, SHA-256 digest, size and signature.
 */
namespace BrineVik.Browser;

public sealed record BrowserUpdateManifest(
    int SchemaVersion,
    string Channel,
    string Version,
    DateTimeOffset PublishedAt,
    string PackageUrl,
    string Sha256,
    long SizeBytes,
    string Signature);

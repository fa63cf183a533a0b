/*
 * Checks a JSON update manifest and then a downloaded package before either is accepted. Verify
 * parses the text and demands exactly the eight expected properties. It then checks the schema,
 * the channel, a version newer than the running one, a UTC publish time at most ten minutes ahead,
 * the digest format and size, and the package URL host. Last, it checks an ECDSA SHA-256 signature
 * over the newline-joined payload built by CreateSigningPayload. Verify stops at the first failing
 * check and returns that check's code, and only a Ready result carries the manifest.
 * VerifyPackageAsync then streams a package and compares its length and lowercase SHA-256 hex
 * against that manifest.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrineVik.Browser;

public static partial class UpdateManifestVerifier
{
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// This is 1 GiB (1,073,741,824 bytes); both Verify and VerifyPackageAsync reject a declared
    /// size above it.
    /// </summary>
    private const long MaximumPackageBytes = 1_073_741_824L;
    /// <summary>
    /// HasExactProperties compares against this set ordinally, so an extra name, a missing name or
    /// different casing fails.
    /// </summary>
    private static readonly string[] RequiredProperties =
    [
        "schemaVersion", "channel", "version", "publishedAt", "packageUrl", "sha256", "sizeBytes", "signature"
    ];
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static UpdateVerificationResult Verify(
        string json,
        Version currentVersion,
        string publicKeyPem,
        string allowedPackageHost,
        DateTimeOffset nowUtc)
    {
        BrowserUpdateManifest? manifest;
        try
        {
            // Trailing commas and comments make Parse throw JsonException, which is reported as
            // InvalidJson.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow
            });
            // The check runs on the raw document, so unknown, missing or duplicate properties are
            // caught here rather than depending on how deserialization treats them.
            if (document.RootElement.ValueKind != JsonValueKind.Object || !HasExactProperties(document.RootElement))
            {
                return new UpdateVerificationResult(UpdateVerificationCode.InvalidSchema);
            }
            // The text is parsed a second time, and a value of the wrong JSON type throws
            // JsonException here too.
            manifest = JsonSerializer.Deserialize<BrowserUpdateManifest>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return new UpdateVerificationResult(UpdateVerificationCode.InvalidJson);
        }

        // The channel comparison is exact and case-sensitive, so "Stable" fails.
        if (manifest is null || manifest.SchemaVersion != CurrentSchemaVersion ||
            manifest.Channel is not ("stable" or "beta"))
        {
            return new UpdateVerificationResult(UpdateVerificationCode.InvalidSchema);
        }
        if (!TryParseExactVersion(manifest.Version, out var parsedVersion))
        {
            return new UpdateVerificationResult(UpdateVerificationCode.InvalidVersion);
        }
        if (parsedVersion <= currentVersion)
        {
            return new UpdateVerificationResult(UpdateVerificationCode.RollbackRejected);
        }
        // A nonzero offset is reported as FutureDated even for a past time. The tolerance is ten
        // minutes: with now at 12:00Z, 12:10Z passes and 12:10:01Z fails.
        if (manifest.PublishedAt.Offset != TimeSpan.Zero ||
            manifest.PublishedAt > nowUtc.ToUniversalTime().AddMinutes(10))
        {
            return new UpdateVerificationResult(UpdateVerificationCode.FutureDated);
        }
        // The digest must be exactly 64 lowercase hex characters, and the size must be between 1
        // byte and 1 GiB.
        if (!Sha256Pattern().IsMatch(manifest.Sha256) || manifest.SizeBytes is <= 0 or > MaximumPackageBytes)
        {
            return new UpdateVerificationResult(UpdateVerificationCode.InvalidDigest);
        }
        // Only pass or fail matters here, and the parsed Uri is discarded.
        if (!TryGetAllowedPackageUri(manifest.PackageUrl, allowedPackageHost, out _))
        {
            return new UpdateVerificationResult(UpdateVerificationCode.InvalidUrl);
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(manifest.Signature);
        }
        catch (FormatException)
        {
            return new UpdateVerificationResult(UpdateVerificationCode.InvalidSignature);
        }
        // This bounds the decoded length before any key work; a signature inside the range can
        // still fail VerifyData and give InvalidSignature.
        if (signature.Length is < 64 or > 80)
        {
            return new UpdateVerificationResult(UpdateVerificationCode.InvalidSignature);
        }

        try
        {
            // The key is imported from PEM on every call. A CryptographicException or
            // ArgumentException from the import or the check is reported as InvalidPublicKey.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature covers text rebuilt from the deserialized values, not the raw JSON
            // bytes, so whitespace or property order in the JSON does not affect it.
            var payload = CreateSigningPayload(manifest);
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)
                ? new UpdateVerificationResult(UpdateVerificationCode.Ready, manifest)
                : new UpdateVerificationResult(UpdateVerificationCode.InvalidSignature);
        }
        catch (CryptographicException)
        {
            return new UpdateVerificationResult(UpdateVerificationCode.InvalidPublicKey);
        }
        catch (ArgumentException)
        {
            return new UpdateVerificationResult(UpdateVerificationCode.InvalidPublicKey);
        }
    }

    /// <summary>
    /// Joins seven fields in fixed order with '\n' and encodes them as UTF-8, leaving out the
    /// signature itself. Signer and verifier must build identical bytes, so changing the order,
    /// separator or formats breaks existing signatures; for example, schema 1 on channel stable
    /// begins "1\nstable\n".
    /// </summary>
    public static byte[] CreateSigningPayload(BrowserUpdateManifest manifest)
    {
        const char separator = '\n';
        // The "O" format renders PublishedAt with seven fractional-second digits and a +00:00
        // offset, so the signed value must match to the tick.
        string[] fields =
        [
            manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            manifest.Channel,
            manifest.Version,
            manifest.PublishedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            manifest.PackageUrl,
            manifest.Sha256,
            manifest.SizeBytes.ToString(CultureInfo.InvariantCulture)
        ];
        return Encoding.UTF8.GetBytes(string.Join(separator, fields));
    }

    /// <summary>
    /// Reads the stream from its current position to its end in 81,920-byte chunks, hashing as it
    /// goes; the stream is not rewound or disposed.
    /// </summary>
    public static async Task<UpdateVerificationResult> VerifyPackageAsync(
        Stream package,
        BrowserUpdateManifest manifest,
        CancellationToken cancellationToken = default)
    {
        // The digest and size are checked again because nothing here requires the manifest to have
        // passed Verify.
        if (!package.CanRead || !Sha256Pattern().IsMatch(manifest.Sha256) ||
            manifest.SizeBytes is <= 0 or > MaximumPackageBytes)
        {
            return new UpdateVerificationResult(UpdateVerificationCode.PackageMismatch);
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81_920];
        long total = 0;
        int read;
        while ((read = await package.ReadAsync(buffer, cancellationToken)) > 0)
        {
            total += read;
            // Returns as soon as the running count passes the declared size, so an oversized
            // stream is never read to its end. For example, with 100 bytes declared, chunks of 80
            // and then 40 reach 120 and return at once.
            if (total > manifest.SizeBytes)
            {
                return new UpdateVerificationResult(UpdateVerificationCode.PackageMismatch);
            }
            hash.AppendData(buffer, 0, read);
        }

        // The hex is lowercased to match the lowercase-only digest that Sha256Pattern enforces.
        var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // Both the length and the digest must match, so a stream shorter than SizeBytes fails
        // here. FixedTimeEquals compares the two 64-byte ASCII strings without stopping at the
        // first difference.
        return total == manifest.SizeBytes &&
               CryptographicOperations.FixedTimeEquals(
                   Encoding.ASCII.GetBytes(actual),
                   Encoding.ASCII.GetBytes(manifest.Sha256))
            ? new UpdateVerificationResult(UpdateVerificationCode.Ready, manifest)
            : new UpdateVerificationResult(UpdateVerificationCode.PackageMismatch);
    }

    /// <summary>
    /// Returns false on the first repeated name; otherwise it returns true only when the names are
    /// exactly the eight RequiredProperties.
    /// </summary>
    private static bool HasExactProperties(JsonElement root)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!seen.Add(property.Name))
            {
                return false;
            }
        }
        return seen.SetEquals(RequiredProperties);
    }

    private static bool TryParseExactVersion(string value, out Version version)
    {
        // The out value must be assigned even on failure, so it gets an empty Version that callers
        // ignore when false is returned.
        version = new Version();
        // The pattern rejects signs and two- or four-part strings that Version.TryParse alone
        // would accept. TryParse fails on parts too large for an int, and the Build and Revision
        // checks confirm exactly three components.
        if (!VersionPattern().IsMatch(value) || !Version.TryParse(value, out var parsed) ||
            parsed.Build < 0 || parsed.Revision >= 0)
        {
            return false;
        }
        version = parsed;
        return true;
    }

    private static bool TryGetAllowedPackageUri(string value, string allowedHost, out Uri? uri)
    {
        uri = null;
        // Only absolute https URIs without user info or a fragment qualify, and a query string is
        // allowed.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            !string.IsNullOrEmpty(parsed.Fragment))
        {
            return false;
        }
        // A trailing dot is dropped, so "example.org." compares like "example.org".
        var expected = allowedHost.Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }
        // The host may equal the allowed host or be any subdomain of it, and the "." prefix stops
        // "badexample.org" from matching "example.org". IdnHost is the punycode form, so a
        // non-ASCII allowedHost must be given in that form.
        if (!string.Equals(parsed.IdnHost, expected, StringComparison.OrdinalIgnoreCase) &&
            !parsed.IdnHost.EndsWith("." + expected, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        uri = parsed;
        return true;
    }

    [GeneratedRegex("^[0-9]+\\.[0-9]+\\.[0-9]+$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();
}

/// <summary>
/// Ready is 0, and the failures run from 31 to 40 in declaration order.
/// </summary>
public enum UpdateVerificationCode
{
    Ready,
    InvalidJson = 31,
    InvalidSchema,
    InvalidUrl,
    InvalidVersion,
    RollbackRejected,
    InvalidDigest,
    InvalidSignature,
    FutureDated,
    InvalidPublicKey,
    PackageMismatch
}

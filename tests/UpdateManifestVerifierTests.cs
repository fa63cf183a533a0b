/*
 * Checks UpdateManifestVerifier against a manifest built and signed in the constructor with a
 * fresh P-256 key, then serialized with web JSON defaults so property names are camelCase. Each
 * theory row edits that JSON text and expects one failure code with no manifest. The other tests
 * cover a good manifest, an unusable public key, and package size and digest checks.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BrineVik.Browser.Tests;

public sealed class UpdateManifestVerifierTests
{
    private const string Host = "updates.brinevik.example";
    /// <summary>
    /// Fixed clock passed as the verifier's current time, so date rules don't depend on the machine
    /// clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 11, 12, 0, 0, TimeSpan.Zero);
    private static readonly Version Current = new(1, 4, 0);
    private static readonly byte[] Package = "BrineVik Browser 1.5.0 package"u8.ToArray();
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly BrowserUpdateManifest manifest;
    private readonly string json;

    public UpdateManifestVerifierTests()
    {
        // Published an hour before Now; the digest is lowercase hex SHA-256 of Package and the
        // size is its length, matching the package test.
        var unsigned = new BrowserUpdateManifest(1, "stable", "1.5.0", Now.AddHours(-1), $"https://{Host}/brinevik-1.5.0.zip",
            Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant(), Package.Length, "");
        // The payload is built from the manifest with an empty Signature, then the base64
        // signature is added by the with-expression.
        var signature = key.SignData(UpdateManifestVerifier.CreateSigningPayload(unsigned), HashAlgorithmName.SHA256);
        manifest = unsigned with { Signature = Convert.ToBase64String(signature) };
        json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    private UpdateVerificationResult Verify(string text) => UpdateManifestVerifier.Verify(text, Current, key.ExportSubjectPublicKeyInfoPem(), Host, Now);

    [Fact]
    public void Verify_accepts_a_signed_manifest()
    {
        var result = Verify(json);

        Assert.Equal(UpdateVerificationCode.Ready, result.Code);
        Assert.Equal(manifest, result.Manifest);
    }

    /// <summary>
    /// Traced rows: dropping a colon or quoting the schema version gives InvalidJson; a
    /// 65-character digest or a negative size fails the digest rule; 1.4.0 equals Current yet
    /// counts as rollback; T12:11:00 lies eleven minutes after Now; a subdomain of Host passes the
    /// URL rule, so the edited address then fails the signature.
    /// </summary>
    [Theory]
    [InlineData("\"channel\":", "\"channel\"", UpdateVerificationCode.InvalidJson)]
    [InlineData("\"schemaVersion\":1", "\"schemaVersion\":\"1\"", UpdateVerificationCode.InvalidJson)]
    [InlineData("{", "{\"extra\":1,", UpdateVerificationCode.InvalidSchema)]
    [InlineData("\"channel\":\"stable\",", "", UpdateVerificationCode.InvalidSchema)]
    [InlineData("{", "{\"channel\":\"stable\",", UpdateVerificationCode.InvalidSchema)]
    [InlineData("\"stable\"", "\"nightly\"", UpdateVerificationCode.InvalidSchema)]
    [InlineData("\"schemaVersion\":1", "\"schemaVersion\":2", UpdateVerificationCode.InvalidSchema)]
    [InlineData("\"1.5.0\"", "\"1.5\"", UpdateVerificationCode.InvalidVersion)]
    [InlineData("\"1.5.0\"", "\"1.4.0\"", UpdateVerificationCode.RollbackRejected)]
    [InlineData("T11:00:00", "T12:11:00", UpdateVerificationCode.FutureDated)]
    [InlineData("+00:00", "+02:00", UpdateVerificationCode.FutureDated)]
    [InlineData("\"sha256\":\"", "\"sha256\":\"0", UpdateVerificationCode.InvalidDigest)]
    [InlineData("\"sizeBytes\":", "\"sizeBytes\":-", UpdateVerificationCode.InvalidDigest)]
    [InlineData("https://updates", "http://updates", UpdateVerificationCode.InvalidUrl)]
    [InlineData("https://updates", "https://evilupdates", UpdateVerificationCode.InvalidUrl)]
    [InlineData("https://updates", "https://cdn.updates", UpdateVerificationCode.InvalidSignature)]
    [InlineData("\"signature\":\"", "\"signature\":\"!", UpdateVerificationCode.InvalidSignature)]
    public void Verify_answers_the_first_broken_rule(string find, string replace, UpdateVerificationCode expected)
    {
        // Ensures the find text occurs, so each row tests the edit it names.
        Assert.Contains(find, json);

        var result = Verify(json.Replace(find, replace));

        Assert.Equal(expected, result.Code);
        Assert.Null(result.Manifest);
    }

    [Fact]
    public void Verify_rejects_a_public_key_that_is_not_one()
    {
        var result = UpdateManifestVerifier.Verify(json, Current, "not a key", Host, Now);

        Assert.Equal(UpdateVerificationCode.InvalidPublicKey, result.Code);
    }

    [Fact]
    public async Task VerifyPackageAsync_checks_size_and_digest()
    {
        var changed = Package.ToArray();
        // Flipping one bit keeps the size, so only the digest differs; the appended zero byte in
        // the last case changes the size.
        changed[0] ^= 1;

        Assert.Equal(UpdateVerificationCode.Ready, (await UpdateManifestVerifier.VerifyPackageAsync(new MemoryStream(Package), manifest)).Code);
        Assert.Equal(UpdateVerificationCode.PackageMismatch, (await UpdateManifestVerifier.VerifyPackageAsync(new MemoryStream(changed), manifest)).Code);
        Assert.Equal(UpdateVerificationCode.PackageMismatch, (await UpdateManifestVerifier.VerifyPackageAsync(new MemoryStream([.. Package, 0]), manifest)).Code);
    }
}

/*
 * Defines the public Pro release manifest and the checks it must pass before use. ParseManifest
 * enforces a size bound, then a SHA-256 match, then strict JSON deserialization, then field
 * validation, and throws at the first failure. Compare orders two releases by semantic version and
 * then by revision. AppIdentity and UpdateChoice give the build's assembly version and the update
 * dialog's answer strings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelbeFen.Licensing;

namespace MelbeFen.Desktop;

/// <summary>One downloadable file of a published release; <see cref="Url"/> is set by the discovery to the canonical address.</summary>
internal sealed record PublicProReleaseAsset(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonIgnore] Uri? Url = null);

/// <summary>The public-channel release manifest (<c>releases/public-channel/manifest-v1.json</c>).</summary>
internal sealed record PublicProReleaseManifest(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("rid")] string Rid,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("releaseRevision")] int ReleaseRevision,
    [property: JsonPropertyName("minimumVersion")] string? MinimumVersion,
    [property: JsonPropertyName("minimumReleaseRevision")] int? MinimumReleaseRevision,
    [property: JsonPropertyName("releasedUtc")] string ReleasedUtc,
    [property: JsonPropertyName("assets")] IReadOnlyDictionary<string, PublicProReleaseAsset> Assets);

/// <summary>Identity and limits of the public Pro release channel, and the manifest reader.</summary>
internal static class PublicProReleaseTrust
{
    internal const string Product = "MelbeFenoratory";
    internal const string Edition = "pro";
    internal const string Channel = "public";
    /// <summary>
    /// 64 × 1024 = 65536 bytes is the largest manifest accepted.
    /// </summary>
    internal const long ManifestMaximumBytes = 64 * 1024;
    internal const bool AllowsPrereleaseBuild = false;
    internal const int MaximumPublishingSkewDays = 2;

    /// <summary>
    /// Numbers must be JSON numbers rather than strings, unknown properties make deserialization
    /// fail, and nesting deeper than 4 levels is rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4
    };

    /// <summary>Reads a manifest whose SHA-256 is <paramref name="sha256"/>; anything else is rejected.</summary>
    internal static PublicProReleaseManifest ParseManifest(byte[] body, byte[] sha256)
    {
        // The size bound is checked before hashing, so oversized bodies are never hashed or
        // parsed.
        if (body.Length == 0 || body.Length > ManifestMaximumBytes)
            throw new InvalidOperationException("Official release metadata is outside the bounded manifest limit.");
        // Compares the digests in constant time; a digest of the wrong length simply fails the
        // comparison.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(body), sha256))
            throw new LicensingException("Official release metadata does not match its digest.");
        // A body that is the JSON literal null deserializes to null and is rejected here.
        var manifest = JsonSerializer.Deserialize<PublicProReleaseManifest>(body, Options)
            ?? throw new InvalidOperationException("Official release metadata is empty.");
        // A missing MinimumReleaseRevision is null, and null < 0 is false, so it passes. Each
        // asset needs a positive size and a SHA-256 string accepted by TryParseLowerSha256.
        if (manifest.Schema != 1 || string.IsNullOrEmpty(manifest.Product) || string.IsNullOrEmpty(manifest.Edition)
            || string.IsNullOrEmpty(manifest.Channel) || string.IsNullOrEmpty(manifest.Rid) || string.IsNullOrEmpty(manifest.Version)
            || string.IsNullOrEmpty(manifest.ReleasedUtc) || manifest.ReleaseRevision < 0 || manifest.MinimumReleaseRevision < 0
            || manifest.Assets is null
            || manifest.Assets.Values.Any(asset => asset is null || asset.Size <= 0 || !LicenseKeyCodec.TryParseLowerSha256(asset.Sha256, out _)))
            throw new InvalidOperationException("Official release metadata is incomplete.");
        return manifest;
    }

    /// <summary>Orders releases by semantic version, then by release revision.</summary>
    internal static int Compare(SemanticVersion left, int leftRevision, SemanticVersion right, int rightRevision)
    {
        // For example, 2.1.0 rev 3 against 2.1.0 rev 5 is negative, while 2.2.0 rev 0 against
        // 2.1.0 rev 9 is positive because the version decides first.
        var version = left.CompareTo(right);
        return version != 0 ? version : leftRevision.CompareTo(rightRevision);
    }
}

/// <summary>Identity of this build as the release channel names it.</summary>
internal static class AppIdentity
{
    internal static string AssemblyVersion { get; } = typeof(AppIdentity).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}

/// <summary>Answers of the update-available dialog.</summary>
internal static class UpdateChoice
{
    internal const string Later = "later";
    internal const string UpdateNow = "now";
    internal const string IgnoreUpdate = "ignore";
}

/*
 * Fetches the public-channel release manifest over HTTP and decides whether it offers an update
 * that this install may take. CheckAsync streams the body with a size cap while hashing it, and
 * hands the bytes and the digest to PublicProReleaseTrust.ParseManifest. It then checks product,
 * edition, channel and RID, the build identity, the publish time, ordering against the installed
 * and highest-seen releases, the minimum-version gate and the single canonical archive. Expected
 * failures come back as a result with an error message rather than an exception.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using MelbeFen.Licensing;
using Trust = MelbeFen.Desktop.PublicProReleaseTrust;

namespace MelbeFen.Desktop;

/// <summary>
/// Release is set only when IsAvailable is true; Error is set on every other outcome.
/// </summary>
internal sealed record PublicProDiscoveryResult(PublicProRelease? Release, bool IsAvailable, string? Error);

internal sealed class PublicProUpdateDiscovery : IDisposable
{
    internal static readonly Uri DownloadPage = new("https://downloads.example/download.html");
    private static readonly string[] Fields = ["schema", "product", "edition", "channel", "rid", "version", "releaseRevision", "minimumVersion", "releasedUtc"];
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4
    };

    /// <summary>
    /// Disposed by Dispose, so an injected client becomes owned by this instance.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Injectable clock used for the publishing-skew check.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// The request path in CheckAsync is relative, so it resolves only against the client's
    /// BaseAddress.
    /// </summary>
    public PublicProUpdateDiscovery()
        : this(new HttpClient { BaseAddress = UpdateService.ServerAddress() })
    {
    }

    internal PublicProUpdateDiscovery(HttpClient http, Func<DateTimeOffset>? now = null, TimeSpan? timeout = null)
    {
        _http = http;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _timeout = timeout ?? TimeSpan.FromSeconds(30);
    }

    internal static bool IsStableVersion(string version)
        => SemanticVersion.TryParse(version, out var parsed) && parsed.PreRelease.Count == 0;

    internal async Task<PublicProDiscoveryResult> CheckAsync(
        string installedVersion,
        int installedRevision,
        string rid,
        string? highestVersion = null,
        int highestRevision = 0,
        CancellationToken cancellationToken = default)
    {
        // The linked source cancels on either the caller's token or the timeout, and both surface
        // as an OperationCanceledException that the catch turns into an error result.
        using var nested = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        nested.CancelAfter(_timeout);
        Stream? body = null;
        MemoryStream? resource = null;
        IncrementalHash? hasher = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "releases/public-channel/manifest-v1.json");
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, nested.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new PublicProDiscoveryResult(null, false, "No official Pro release is available for this RID yet.");
            }
            response.EnsureSuccessStatusCode();
            body = await response.Content.ReadAsStreamAsync(nested.Token).ConfigureAwait(false);
            // A missing Content-Length does not match this pattern and passes, so the read loop
            // below still enforces the cap on the bytes actually received.
            if (response.Content.Headers.ContentLength is < 0 or > Trust.ManifestMaximumBytes)
                throw new InvalidOperationException("Official release metadata is outside the bounded manifest limit.");
            // The declared length is used only as the initial buffer capacity, with 0 when absent;
            // checked makes an out-of-range cast throw instead of wrapping.
            resource = new MemoryStream(checked((int)Math.Max(0L, response.Content.Headers.ContentLength ?? 0L)));
            hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long bodyBytes = 0L;
            while (true)
            {
                var count = await body.ReadAsync(buffer, nested.Token).ConfigureAwait(false);
                if (count == 0) break;
                bodyBytes += count;
                if (bodyBytes > Trust.ManifestMaximumBytes)
                    throw new InvalidOperationException("Official release metadata exceeds the bounded manifest limit.");
                await resource.WriteAsync(buffer.AsMemory(0, count), nested.Token).ConfigureAwait(false);
                hasher.AppendData(buffer.AsSpan(0, count));
            }
            // The digest comes from the same bytes that are buffered, so the parsed manifest is
            // the exact content that was hashed.
            var actual = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
            var manifest = LicenseKeyCodec.TryParseLowerSha256(actual, out var expected)
                ? PublicProReleaseTrust.ParseManifest(resource.ToArray(), expected)
                : throw new InvalidOperationException("Computed SHA-256 was malformed.");
            // A mismatch returns the same message as a 404, so a manifest for another product,
            // channel or RID just reads as no release.
            if (!string.Equals(manifest.Product, PublicProReleaseTrust.Product, StringComparison.Ordinal)
                || !string.Equals(manifest.Edition, PublicProReleaseTrust.Edition, StringComparison.Ordinal)
                || !string.Equals(manifest.Channel, PublicProReleaseTrust.Channel, StringComparison.Ordinal)
                || !string.Equals(manifest.Rid, rid, StringComparison.Ordinal))
                return new PublicProDiscoveryResult(null, false, "No official Pro release is available for this RID yet.");
            // The release version must parse and its legacy text must equal this build's assembly
            // version; prerelease versions are refused unless the trust settings allow them.
            if (!SemanticVersion.TryParse(manifest.Version, out var releaseVersion)
                || !SemanticVersion.TryParse(installedVersion, out var installed)
                || !string.Equals(releaseVersion.LegacyVersionText, AppIdentity.AssemblyVersion, StringComparison.Ordinal)
                || (releaseVersion.PreRelease.Count > 0 && !Trust.AllowsPrereleaseBuild))
                throw new InvalidOperationException("Official Pro release version does not match this app build identity.");
            var now = _now();
            if (now == default(DateTimeOffset))
                throw new InvalidOperationException("Local update-time provider returned the unset/default timestamp.");
            // Only a future release time is bounded: a timestamp more than the skew ahead of now
            // is rejected, while any past date is accepted.
            if (!DateTimeOffset.TryParse(manifest.ReleasedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var releasedUtc)
                || releasedUtc - now > TimeSpan.FromDays(Trust.MaximumPublishingSkewDays))
                throw new InvalidOperationException("Official Pro release timestamp is outside the trusted publishing skew.");
            // && binds tighter than ||, so the release must be strictly newer than the installed
            // one and, when highestVersion is given and parses, strictly newer than that too; an
            // unparseable highestVersion is ignored.
            if (PublicProReleaseTrust.Compare(releaseVersion, manifest.ReleaseRevision, installed, installedRevision) <= 0
                || !string.IsNullOrWhiteSpace(highestVersion)
                && SemanticVersion.TryParse(highestVersion, out var highest)
                && PublicProReleaseTrust.Compare(releaseVersion, manifest.ReleaseRevision, highest, highestRevision) <= 0)
                return new PublicProDiscoveryResult(null, false, "Installed Pro release is already current.");
            // For example, with minimum 2.0.0 revision 3, an installed 2.0.0 revision 2 is
            // refused; a minimum revision without a minimum version is also refused.
            if ((manifest.MinimumVersion != null
                    && (!SemanticVersion.TryParse(manifest.MinimumVersion, out var minimum)
                        || PublicProReleaseTrust.Compare(installed, installedRevision, minimum, manifest.MinimumReleaseRevision ?? 0) < 0))
                || (manifest.MinimumVersion == null && manifest.MinimumReleaseRevision.HasValue))
                return new PublicProDiscoveryResult(null, false, "Installed Pro release is not eligible for this update.");
            // For rid "win-x64" and version "2.1.0" the only accepted asset key is
            // "MelbeFen-Pro-win-x64-2.1.0.zip".
            var name = "MelbeFen-Pro-" + manifest.Rid + "-" + manifest.Version + ".zip";
            if (manifest.Assets.Count != 1 || manifest.Assets.Keys.ToArray()[0] != name)
                throw new InvalidOperationException("Official Pro release does not reference its canonical archive.");
            // The manifest's own URL is replaced by a relative path under the public-channel
            // folder.
            var asset = manifest.Assets[name] with { Url = new Uri("releases/public-channel/" + name, UriKind.Relative) };
            return new PublicProDiscoveryResult(new PublicProRelease(manifest, asset, DownloadPage), true, null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or LicensingException or HttpRequestException or IOException or JsonException or OperationCanceledException)
        {
            return new PublicProDiscoveryResult(null, false, "Unable to verify official Pro release metadata. " + ex.Message);
        }
        finally
        {
            hasher?.Dispose();
            body?.Dispose();
            resource?.Dispose();
        }
    }

    public void Dispose() => _http.Dispose();
}

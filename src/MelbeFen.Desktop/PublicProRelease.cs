/*
 * Holds metadata for one published Pro release. A second constructor copies a manifest's fields
 * and attaches the chosen asset and download page.
 */
namespace MelbeFen.Desktop;

internal sealed record PublicProRelease(
    int Schema,
    string Product,
    string Edition,
    string Channel,
    string Rid,
    string Version,
    int ReleaseRevision,
    string MinimumVersion,
    DateTimeOffset ReleasedUtc)
{
    internal PublicProRelease(PublicProReleaseManifest manifest, PublicProReleaseAsset asset, Uri downloadPage)
        : this(manifest.Schema, manifest.Product, manifest.Edition, manifest.Channel, manifest.Rid, manifest.Version,
            manifest.ReleaseRevision, manifest.MinimumVersion, DateTimeOffset.Parse(manifest.ReleasedUtc, System.Globalization.CultureInfo.InvariantCulture))
    {
        Asset = asset;
        DownloadPage = downloadPage;
    }

    /// <summary>
    /// Asset and DownloadPage are set only by the manifest constructor and stay null otherwise.
    /// </summary>
    internal PublicProReleaseAsset? Asset { get; }
    internal Uri? DownloadPage { get; }
}

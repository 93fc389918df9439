/*
 * These records carry update data: a manifest, a download with its SHA-256 hash and file name, and
 * a check result holding a manifest or an error. ReleaseRevision must be a JSON number, not a
 * quoted string, and defaults to 0.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeFen.Desktop;

/// <summary>
/// Published update information.
/// </summary>
internal sealed record UpdateManifest(
    string Product, string Channel, string Version, string ReleaseDate, string Title,
    string NotesUrl, string DownloadRequestUrl, [property: JsonNumberHandling(JsonNumberHandling.Strict)] int ReleaseRevision = 0);

internal sealed record UpdateDownload(string DownloadUrl, string Sha256, string FileName);

internal sealed record UpdateCheckResult(UpdateManifest? Manifest, string? Error)
{
    /// <summary>
    /// Availability depends only on Manifest; Error is ignored here.
    /// </summary>
    public bool IsAvailable => Manifest is not null;
}

/*
 * Decides whether a newer Free release exists and installs it if the user agrees.
 * FreeUpdateCoordinator fetches the manifest through UpdateService and hands its bytes to
 * FreeUpdateChecks for parsing and validation. It then compares versions and asks through the
 * offer callback. After that it fetches the download description, downloads the file, and calls
 * the playback, installer and close callbacks in that order. Every link read from the server is
 * checked to stay on the server's own scheme, host and port before it is used.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MelbeFen.Desktop;
using MelbeFen.Platform;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeFen.Free;

/// <summary>
/// None of the string members has a default, so under the strict options each must appear in the
/// JSON. ReleaseRevision may be omitted and is then 0, but when present it must be a plain JSON
/// number.
/// </summary>
internal sealed record UpdateManifest(
    string Product,
    string Channel,
    string Version,
    string ReleaseDate,
    string Title,
    string NotesUrl,
    string DownloadRequestUrl,
    [property: JsonNumberHandling(JsonNumberHandling.Strict)]
    int ReleaseRevision = 0);

/// <summary>What <c>DownloadRequestUrl</c> answers: the release file and its published SHA-256.</summary>
internal sealed record UpdateDownload(string DownloadUrl, string Sha256, string FileName);

/// <summary>
/// Later is also what the single OK button returns when the window only shows a message.
/// </summary>
internal enum FreeUpdateChoice
{
    Later,
    UpdateNow
}

/// <summary>
/// The rules a release manifest must pass before Free offers it: product, channel, a numbered version,
/// a release date, a title, and links that stay on the update server.
/// </summary>
internal sealed class FreeUpdateChecks
{
    internal const string Product = "MelbeFenoratory Free";
    internal const string Channel = "stable";
    internal const string ManifestPath = "releases/free-channel/manifest-v1.json";
    internal const long ManifestMaximumBytes = 64 * 1024;

    /// <summary>
    /// Web defaults match camelCase property names. Quoted numbers, unknown properties, nulls for
    /// non-nullable members and missing required constructor parameters all raise JsonException,
    /// and nesting deeper than four levels is refused.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 4
    };

    internal UpdateManifest ReadManifest(byte[] body, Uri server)
    {
        // A JSON body of null deserializes to null and is reported as empty.
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(body, Options)
            ?? throw new InvalidDataException("The update information is empty.");
        if (manifest.Product != Product || manifest.Channel != Channel)
            throw new InvalidDataException("The update information is for another product or channel.");
        if (!TryParseVersion(manifest.Version, out _) || manifest.ReleaseRevision < 0)
            throw new InvalidDataException("The update information has no valid version.");
        if (!DateOnly.TryParseExact(manifest.ReleaseDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            throw new InvalidDataException("The update information has no valid release date.");
        if (string.IsNullOrWhiteSpace(manifest.Title))
            throw new InvalidDataException("The update information has no title.");
        OnServer(manifest.NotesUrl, server);
        OnServer(manifest.DownloadRequestUrl, server);
        return manifest;
    }

    internal UpdateDownload ReadDownload(byte[] body, Uri server)
    {
        var download = JsonSerializer.Deserialize<UpdateDownload>(body, Options)
            ?? throw new InvalidDataException("The download information is empty.");
        // The value must be exactly 64 characters, each an upper- or lower-case hex digit, which
        // is the length of a hex-encoded SHA-256.
        if (download.Sha256.Length != 64 || !download.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("The download has no valid SHA-256.");
        OnServer(download.DownloadUrl, server);
        return download;
    }

    /// <summary>True when the release is later than the running one (version first, then revision).</summary>
    internal bool IsNewer(UpdateManifest manifest, string installedVersion, int installedRevision)
    {
        if (!TryParseVersion(manifest.Version, out var release)) return false;
        // Any suffix after - or + is dropped, so 1.4.2-beta compares as 1.4.2. If the installed
        // version still cannot be parsed, the release counts as newer.
        if (!TryParseVersion(installedVersion.Split('-', '+')[0], out var installed)) return true;
        var compared = release.CompareTo(installed);
        // Release 1.5.0 beats 1.4.9 outright. With both at 1.4.2, revision 2 beats installed
        // revision 1, while equal revisions give false.
        return compared > 0 || compared == 0 && manifest.ReleaseRevision > installedRevision;
    }

    /// <summary>Resolves a manifest link; it must stay on the update server's scheme, host and port.</summary>
    internal static Uri OnServer(string address, Uri server)
    {
        if (string.IsNullOrWhiteSpace(address) || !Uri.TryCreate(server, address, out var resolved)
            || resolved.Scheme != server.Scheme || resolved.Host != server.Host || resolved.Port != server.Port)
            throw new InvalidDataException("The update information links outside the update server.");
        return resolved;
    }

    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version();
        var parts = text?.Split('.') ?? [];
        if (parts.Length != 3 || parts.Any(part => part.Length == 0 || !part.All(char.IsAsciiDigit))) return false;
        return Version.TryParse(text, out version!);
    }
}

/// <summary>
/// Fetches and checks the release manifest, offers a newer release, and on "Update now" downloads it,
/// verifies its SHA-256, stops playback, opens the installer and closes Free.
/// Automatic checks stay quiet when nothing is offered; manual checks always answer.
/// </summary>
internal sealed class FreeUpdateCoordinator
{
    private readonly UpdateService _service;
    private readonly FreeUpdateChecks _checks;
    private readonly Func<Uri, bool> _openInstaller;
    /// <summary>
    /// Set before the first await, so a second call made while a check is still running returns at
    /// once.
    /// </summary>
    private bool _checking;

    internal FreeUpdateCoordinator(UpdateService service, FreeUpdateChecks checks, Func<Uri, bool>? openInstaller = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _checks = checks ?? throw new ArgumentNullException(nameof(checks));
        _openInstaller = openInstaller ?? PlatformLinks.OpenUri;
    }

    internal async Task CheckAsync(
        bool manual,
        Func<UpdateManifest, Task<FreeUpdateChoice>> offer,
        Func<string, Task<FreeUpdateChoice>> notify,
        Action stopPlayback,
        Action close,
        CancellationToken cancellationToken)
    {
        if (_checking) return;
        _checking = true;
        try
        {
            UpdateManifest manifest;
            try
            {
                // The size limit passed here is ManifestMaximumBytes, 64 KiB, and the same limit
                // is reused for the download description below.
                var body = await _service.GetAsync(_service.Resolve(FreeUpdateChecks.ManifestPath), FreeUpdateChecks.ManifestMaximumBytes, cancellationToken);
                manifest = _checks.ReadManifest(body, _service.BaseAddress);
            }
            catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or JsonException or OperationCanceledException)
            {
                // Failures during cancellation end silently. Other listed failures are logged and
                // shown to the user only on a manual check, and exception types not listed
                // propagate.
                if (cancellationToken.IsCancellationRequested) return;
                SupportDiagnostics.Warning("free.update-check-failed", "Free could not check for updates.", error, new { Manual = manual });
                if (manual) await notify("Could not check for updates. " + error.Message);
                return;
            }
            var installed = UpdateService.CurrentVersion();
            if (!_checks.IsNewer(manifest, installed, UpdateService.CurrentReleaseRevision()))
            {
                if (manual) await notify($"MelbeFenoratory Free {installed} is up to date.");
                return;
            }
            // Anything but UpdateNow, or cancellation while the offer was open, ends the check
            // with nothing downloaded.
            if (await offer(manifest) != FreeUpdateChoice.UpdateNow || cancellationToken.IsCancellationRequested) return;
            try
            {
                // Both the download request link and the download link are checked against the
                // current base address right before their requests.
                var server = _service.BaseAddress;
                var download = _checks.ReadDownload(
                    await _service.GetAsync(FreeUpdateChecks.OnServer(manifest.DownloadRequestUrl, server), FreeUpdateChecks.ManifestMaximumBytes, cancellationToken),
                    server);
                var path = await _service.DownloadAsync(FreeUpdateChecks.OnServer(download.DownloadUrl, server), download.Sha256, download.FileName, cancellationToken);
                // Playback stops before the installer is opened, and Free closes only after the
                // installer reports that it opened. A failed open becomes an IOException handled
                // by the catch below, which leaves Free running.
                stopPlayback();
                if (!_openInstaller(new Uri(path)))
                    throw new IOException("The downloaded update could not be opened.");
                close();
            }
            catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or JsonException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException)
            {
                if (cancellationToken.IsCancellationRequested) return;
                SupportDiagnostics.Failure("free.update-download-failed", "Free could not download the update.", error);
                await notify("The update could not be downloaded. " + error.Message);
            }
        }
        finally
        {
            // Cleared on every exit path so a later check can run.
            _checking = false;
        }
    }
}

/// <summary>Update message; with <c>offerUpdate</c> it asks "Update now" or "Later".</summary>
internal sealed class FreeUpdateWindow : Window
{
    /// <summary>
    /// Closing with a FreeUpdateChoice makes that choice the dialog result. With offerUpdate the
    /// default button is Update now, and otherwise OK is the default. In both cases the Later/OK
    /// button is the cancel button, so Escape returns Later.
    /// </summary>
    internal FreeUpdateWindow(string message, bool offerUpdate = false)
    {
        Title = "MelbeFenoratory Free update";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
        if (offerUpdate)
        {
            var now = new Button { Name = "UpdateNow", Content = "Update now", IsDefault = true };
            now.Click += (_, _) => Close(FreeUpdateChoice.UpdateNow);
            buttons.Children.Add(now);
        }
        var later = new Button { Name = "UpdateLater", Content = offerUpdate ? "Later" : "OK", IsCancel = true, IsDefault = !offerUpdate };
        later.Click += (_, _) => Close(FreeUpdateChoice.Later);
        buttons.Children.Add(later);
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                buttons
            }
        };
    }
}

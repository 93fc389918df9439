using System.Net;
using System.Reflection;
using System.Security.Cryptography;

namespace MelbeFen.Desktop;

/// <summary>
/// Identity of the running release and bounded HTTP access to the update server, shared by Pro and Free.
/// The server is the product's own address unless <see cref="BaseUrlVariable"/> names another one
/// (for example the update-server stand-in on 127.0.0.1).
/// </summary>
public sealed class UpdateService : IDisposable
{
    public const string BaseUrlVariable = "MELBEFEN_UPDATE_BASE_URL";
    private static readonly Uri ProductAddress = new("https://downloads.example/");
    private readonly HttpClient _http;

    public UpdateService() : this(ServerAddress()) { }

    internal UpdateService(Uri baseAddress)
    {
        _http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(30) };
    }

    public Uri BaseAddress => _http.BaseAddress!;

    /// <summary>The update server: the setting when it holds an absolute http(s) address, else the product's own.</summary>
    public static Uri ServerAddress()
    {
        var configured = Environment.GetEnvironmentVariable(BaseUrlVariable);
        if (string.IsNullOrWhiteSpace(configured)
            || !Uri.TryCreate(configured.EndsWith('/') ? configured : configured + "/", UriKind.Absolute, out var address)
            || address.Scheme is not ("http" or "https"))
            return ProductAddress;
        return address;
    }

    /// <summary>User-facing version of the running program: the informational version without build metadata.</summary>
    public static string CurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly;
        // "1.2.3+abc" becomes "1.2.3". Without the attribute, three version parts are used, then
        // "0.0.0".
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? assembly.GetName().Version?.ToString(3)
            ?? "0.0.0";
    }

    /// <summary>Release revision of the running program (assembly metadata <c>ReleaseRevision</c>), 0 when the build has none.</summary>
    public static int CurrentReleaseRevision()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly;
        var value = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "ReleaseRevision")?.Value;
        // NumberStyles.None accepts digits only, so "-1" or " 7" gives 0.
        return int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var revision) ? revision : 0;
    }

    /// <summary>Resolves a manifest address against the update server.</summary>
    public Uri Resolve(string address) => new(BaseAddress, address);

    /// <summary>GETs a resource of at most <paramref name="maximumBytes"/> bytes.</summary>
    public async Task<byte[]> GetAsync(Uri address, long maximumBytes, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A 404 gets its own message and keeps the status code for callers.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new HttpRequestException("The update server has no release information.", null, response.StatusCode);
        response.EnsureSuccessStatusCode();
        // A declared length is checked up front. The read loop still enforces the limit when the
        // header is missing or wrong.
        if (response.Content.Headers.ContentLength > maximumBytes)
            throw new InvalidDataException("The update server answered with more data than expected.");
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int count;
        while ((count = await body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // This stops as soon as the limit would be passed, before buffering the extra bytes.
            if (buffer.Length + count > maximumBytes)
                throw new InvalidDataException("The update server answered with more data than expected.");
            buffer.Write(chunk, 0, count);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Downloads a release file into the updates folder and keeps it only when its SHA-256 matches.
    /// Returns the verified file's path.
    /// </summary>
    public async Task<string> DownloadAsync(Uri address, string sha256, string fileName, CancellationToken cancellationToken)
    {
        // Only a bare file name is accepted, so the target stays inside the updates folder.
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName)
            throw new InvalidDataException("The update file name is not valid.");
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "MelbeFen-updates")).FullName;
        var target = Path.Combine(directory, fileName);
        var partial = target + ".partial";
        try
        {
            using (var response = await _http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                await body.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }
            string actual;
            await using (var file = File.OpenRead(partial))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false));
            // Convert.ToHexString returns uppercase, so the comparison ignores case.
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded update does not match its published SHA-256.");
            // The file reaches its final name only after the hash matches, replacing any earlier
            // download.
            File.Move(partial, target, overwrite: true);
            return target;
        }
        finally
        {
            // After a successful move the partial file is gone, and File.Delete does nothing for a
            // missing file.
            File.Delete(partial);
        }
    }

    public void Dispose() => _http.Dispose();
}

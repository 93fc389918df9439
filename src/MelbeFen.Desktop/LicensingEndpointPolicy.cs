/*
 * Holds the licensing storage key names and the rules for where licensing requests may go.
 * LoadProduction reads embedded trust inputs, checks them against this build and rejects the
 * reserved .invalid host. CreateClient refuses commercial-channel builds and builds an HttpClient
 * from an optional endpoint text file, which Resolve accepts only if it matches the default
 * endpoint's scheme, host, port and path.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelbeFen.Licensing;

namespace MelbeFen.Desktop;

internal static class LicensingEndpointPolicy
{
    internal const string DefaultEndpoint = "https://unconfigured.invalid/commercial/v1/";
    internal const string StateDirectory = "licensing-commercial-production";
    internal const string StateKey = StateDirectory + "-state-v1";
    internal const string IdentityKey = StateDirectory + "-installation-v1";
    internal const string ProtectionEntropy = "MelbeFen commercial production licensing state v1";
    internal const string PublicKeyFile = StateDirectory + "-unused.pem";
    internal const string EndpointFile = StateDirectory + "-unused.txt";
    internal const string RequestKey = StateKey + "-request-intent";
    internal static bool CommercialSandbox => false;
    internal static string? CommercialEnvironment => "production";
    internal static CommercialProductionTrust LoadProduction()
    {
        // Resources are looked up under the "CommercialProduction." prefix, and a missing one
        // throws instead of returning null.
        Stream Open(string name) => typeof(LicensingEndpointPolicy).Assembly.GetManifestResourceStream("CommercialProduction." + name) ?? throw new InvalidDataException("Embedded commercial production trust input is missing.");
        using var bindingStream = Open("ReleaseBinding");
        // The ReleaseBinding resource must hold exactly the UTF-8 bytes of "production". Each byte
        // is compared in turn, and the following ReadByte must reach end of stream, so a shorter
        // or longer resource throws.
        foreach (var expected in "production"u8)
            if (bindingStream.ReadByte() != expected) throw new InvalidDataException("Commercial production release binding is invalid.");
        if (bindingStream.ReadByte() != -1) throw new InvalidDataException("Commercial production release binding is invalid.");
        using var manifestStream = Open("Manifest"); using var document = JsonDocument.Parse(manifestStream);
        using var onlineReader = new StreamReader(Open("Online")); using var offlineReader = new StreamReader(Open("Offline"));
        var root = document.RootElement;
        // The manifest version must equal the running application version, so trust input embedded
        // for another release is rejected.
        if (root.GetProperty("version").GetString() != DesktopLicenseManager.ApplicationVersion() || root.GetProperty("environment").GetString() != "production" || root.GetProperty("channel").GetString() != "commercial") throw new InvalidDataException("Embedded commercial production trust input does not match the desktop build.");
        var trust = new CommercialProductionTrust(root.GetProperty("base_url").GetString(), onlineReader.ReadToEnd(), root.GetProperty("online_spki_sha256").GetString(), offlineReader.ReadToEnd(), root.GetProperty("offline_spki_sha256").GetString());
        // Trimming a trailing dot from IdnHost still catches the reserved .invalid top-level
        // domain, so the placeholder default host cannot pass as production.
        if (trust.Endpoint.IdnHost.TrimEnd('.').EndsWith(".invalid", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Commercial production cannot use synthetic fixture trust.");
        return trust;
    }
    internal static bool CommercialPaid => CommercialEnvironment is not null;
    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits, underscores or hyphens. \A and \z anchor the whole
    /// string, so a trailing newline fails.
    /// </summary>
    internal static bool IsValidCommercialInstallationId(string? id) => id is not null && Regex.IsMatch(id, "\\A[A-Za-z0-9_-]{1,128}\\z", RegexOptions.CultureInvariant);
    internal static Uri Resolve(string? packagedEndpoint)
    {
        var defaultEndpoint = new Uri(DefaultEndpoint);
        if (string.IsNullOrWhiteSpace(packagedEndpoint)) return defaultEndpoint;
        if (
            !Uri.TryCreate(packagedEndpoint, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(parsed.Host, defaultEndpoint.Host, StringComparison.OrdinalIgnoreCase) ||
            parsed.Port != HttpsDefaultPort ||
            parsed.UserInfo.Length != 0 ||
            packagedEndpoint.Contains('@') ||
            parsed.Query.Length != 0 ||
            parsed.Fragment.Length != 0 ||
            !string.Equals(parsed.AbsolutePath, defaultEndpoint.AbsolutePath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged licensing endpoint is not approved for this build.");
        }

        return parsed;
    }

    /// <summary>
    /// With redirects off, a redirect response is returned to the caller instead of being followed,
    /// and the handler neither stores nor sends cookies.
    /// </summary>
    internal static HttpClientHandler CreateTransport() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false
    };

    private const int HttpsDefaultPort = 443;

    internal static HttpClient CreateClient(string baseDirectory, HttpMessageHandler? transport = null)
    {
        if (DesktopLicenseManager.LicenseChannelForVersion(
            DesktopLicenseManager.ApplicationVersion()) == "commercial")
            throw new InvalidOperationException("Commercial production licensing is not configured for this build.");
        var endpointFile = Path.Combine(baseDirectory, EndpointFile);
        var configured = File.Exists(endpointFile)
            ? File.ReadAllText(endpointFile).Trim()
            : null;
        var endpoint = Resolve(configured);
        return new HttpClient(transport ?? CreateTransport())
        {
            BaseAddress = endpoint,
            Timeout = TimeSpan.FromSeconds(15)
        };
    }
}

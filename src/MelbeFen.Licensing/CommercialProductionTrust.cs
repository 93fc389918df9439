/*
 * Keeps the online and offline public keys for commercial production once the constructor has
 * checked the endpoint and matched each key to its pin. It then passes those keys to validators,
 * the service client and the offline exchange. The online key serves online validation, the client
 * and offline requests. The offline key serves offline grants, and importing an offline response
 * uses both keys.
 */
namespace MelbeFen.Licensing;

using System.Security.Cryptography;
using System.Text.RegularExpressions;

public sealed class CommercialProductionTrust {
    private readonly string _onlinePem;
    private readonly string _offlinePem;

    public CommercialProductionTrust(string baseUrl, string onlinePem, string onlinePin, string offlinePem, string offlinePin) {
        // The URL must be HTTPS with a lowercase, dotted DNS host and a path of one or more
        // segments ending in a slash, and Uri parsing must leave it unchanged. For example, a URL
        // whose path lacks the trailing slash fails, and hosts under the development names in the
        // last pattern are refused.
        if (!Regex.IsMatch(baseUrl, @"\Ahttps://[a-z0-9.-]+/(?:[A-Za-z0-9_-]+/)+\z")
            || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var endpoint)
            || endpoint.HostNameType != UriHostNameType.Dns
            || !endpoint.Host.Contains('.')
            || endpoint.AbsoluteUri != baseUrl
            || Regex.IsMatch(endpoint.Host, @"(?:\A|\.)(?:dev|mydev|devportal)\.melbefen\.net\z"))
            throw new ArgumentException("Commercial production requires an approved canonical HTTPS endpoint.", nameof(baseUrl));
        // Pins are hex digests, so case is ignored when comparing them.
        if (string.Equals(onlinePin, offlinePin, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Commercial production requires distinct online and offline key pins.");
        // Each stored value is the PEM re-exported from the parsed key, not the caller's text.
        _onlinePem = ReadPinnedPublicKey(onlinePem, onlinePin);
        _offlinePem = ReadPinnedPublicKey(offlinePem, offlinePin);
        Endpoint = endpoint;
    }

    public Uri Endpoint { get; }

    public LicensePolicyValidator CreateOnlineValidator() => new(_onlinePem, true);

    public CommercialOfflineContext CreateOfflineRequest(string operation, string installation, string version, string device, PersistedLicenseState state, CommercialRequestIntent original) =>
        CommercialOfflineExchange.Create(operation, installation, version, device, state, original, _onlinePem, "production");

    public CommercialOfflineResult ImportOfflineResponse(ReadOnlyMemory<byte> response, CommercialOfflineContext context, string installation, DateTimeOffset now) =>
        CommercialOfflineExchange.Import(response, context, installation, _offlinePem, _onlinePem, now, "production");

    public CommercialLicensingServiceClient CreateOnlineClient(HttpClient transport, ICommercialRequestStore journal, Func<DateTimeOffset>? currentTime = null) =>
        new(transport, () => _onlinePem, journal, currentTime, Endpoint);

    public LicenseValidationResult ValidateOfflineGrant(PersistedLicenseState state, LicenseValidationContext context) {
        using var validator = new LicensePolicyValidator(_offlinePem, true);
        // The with-copy overrides whatever channel and environment the caller supplied.
        return validator.Validate(state, context with { Channel = "commercial", AuthorizationEnvironment = "production" });
    }

    private static string ReadPinnedPublicKey(string pem, string pin) {
        // The trimmed text must equal the located block, so any text before or after the single
        // PUBLIC KEY block is rejected.
        if (!PemEncoding.TryFind(pem, out var fields) || pem[fields.Label] != "PUBLIC KEY" || pem.Trim() != pem[fields.Location])
            throw new CryptographicException("Commercial production requires exactly one public SPKI PEM block.");
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        var parameters = key.ExportParameters(false);
        // The pin is the hex SHA-256 of the DER SubjectPublicKeyInfo. Case is ignored because
        // ToHexString emits uppercase.
        if (parameters.Curve.Oid.Value != "1.2.840.10045.3.1.7"
            || !Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).Equals(pin, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Commercial production public key does not match its P-256 pin.");
        return key.ExportSubjectPublicKeyInfoPem();
    }
}

using System.Text.Json.Serialization;

namespace MelbeFen.Licensing;

/// <summary>Revokes the current installation's authorization at the licensing service's deactivation endpoint.</summary>
public sealed record DeactivateLicenseRequest(
    [property: JsonPropertyName("license_id")]
    string LicenseId,

    [property: JsonPropertyName("installation_id")]
    string InstallationId,

    [property: JsonPropertyName("installation_token")]
    string InstallationToken,

    [property: JsonPropertyName("request_id")]
    string RequestId);

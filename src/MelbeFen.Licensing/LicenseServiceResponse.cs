using System.Text.Json.Serialization;

namespace MelbeFen.Licensing;

/// <summary>A single response shape for activate, validate, and deactivate. Unknown fields are ignored while the schema is v1.</summary>
public sealed record LicenseServiceResponse(
    [property: JsonPropertyName("ok")]
    bool Ok,

    [property: JsonPropertyName("server_time")]
    DateTimeOffset ServerTime,

    [property: JsonPropertyName("license")]
    SignedLicenseEnvelope? License,

    [property: JsonPropertyName("installation_token")]
    string? InstallationToken,

    [property: JsonPropertyName("code")]
    string? Code,

    [property: JsonPropertyName("message")]
    string? Message)
{
    // Application-supplied correlation data; never serialized to, or sent from, the wire.
    [JsonIgnore]
    public string? CommercialRequestId { get; init; }

    /// <summary>
    /// Only application code sets this; JsonIgnore keeps it off the wire, so a freshly deserialized
    /// response always has false.
    /// </summary>
    [JsonIgnore]
    public bool AcceptedWithOnlineIssuanceSkew { get; init; }
}

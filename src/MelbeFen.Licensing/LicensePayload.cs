/*
 * Defines the license fields carried inside a signed envelope, with explicit snake_case JSON names
 * that override the serializer's web naming.
 */
namespace MelbeFen.Licensing;

using System.Text.Json.Serialization;

/// <summary>
/// TesterId and Environment are left out of the JSON when null, while a null ExpiresAt is written
/// out as null. Because the signature covers the serialized bytes, renaming a JSON property changes
/// what is signed. Envelopes issued with the old names would then no longer fill that property when
/// read.
/// </summary>
public sealed record LicensePayload(
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("tester_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TesterId,
    [property: JsonPropertyName("installation_id")] string InstallationId,
    [property: JsonPropertyName("issued_at")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("not_before")] DateTimeOffset NotBefore,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("max_offline_days")] int MaxOfflineDays,
    [property: JsonPropertyName("minimum_version")] string MinimumVersion,
    [property: JsonPropertyName("maximum_version")] string MaximumVersion,
    [property: JsonPropertyName("features")] IReadOnlyList<string> Features,
    [property: JsonPropertyName("maximum_version_exclusive")] bool MaximumVersionExclusive = false,
    [property: JsonPropertyName("authorization_scope")] string AuthorizationScope = "default",
    [property: JsonPropertyName("environment"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Environment = null);

/*
 * Defines the JSON bodies for activating a license code on an installation and for revalidating
 * that license later. JsonPropertyName fixes each property's snake_case wire name, whatever the C#
 * property is called.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeFen.Licensing;

/// <summary>
/// Activation sends the activation code and channel, and identifies the installation only by its
/// id, because no installation token exists yet.
/// </summary>
public sealed record ActivateLicenseRequest(
    [property: JsonPropertyName("activation_code")] string ActivationCode,
    [property: JsonPropertyName("installation_id")] string InstallationId,
    [property: JsonPropertyName("app_version")] string ApplicationVersion,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("request_id")] string RequestId);

/// <summary>
/// Validation names the license and adds the installation token next to the installation id, and it
/// omits the channel.
/// </summary>
public sealed record ValidateLicenseRequest(
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("installation_id")] string InstallationId,
    [property: JsonPropertyName("installation_token")] string InstallationToken,
    [property: JsonPropertyName("app_version")] string ApplicationVersion,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("request_id")] string RequestId);

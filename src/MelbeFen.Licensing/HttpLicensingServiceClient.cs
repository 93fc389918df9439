/*
 * Sends activate, validate and deactivate requests as JSON POSTs to relative routes and turns each
 * reply into a LicenseServiceResponse. The three public methods differ only in route and request
 * type, and all of them go through PostAsync. PostAsync rejects redirect statuses before reading
 * any body, then deserializes the reply and replaces a null or self-contradicting one with a
 * failed response. Each response built here has Ok false, no license or token, and the local clock
 * as ServerTime.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace MelbeFen.Licensing;

/// <summary>An HTTP service client that posts JSON requests and rejects redirect responses.</summary>
public sealed class HttpLicensingServiceClient : ILicensingServiceClient
{
    /// <summary>
    /// Web defaults make property matching case-insensitive when reading, while the
    /// JsonPropertyName attributes on the records fix the snake_case wire names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _client;

    public HttpLicensingServiceClient(HttpClient httpClient)
    {
        // The routes are relative, so the injected client needs a BaseAddress for them to resolve.
        _client = httpClient;
    }

    public Task<LicenseServiceResponse> ActivateAsync(
        ActivateLicenseRequest request,
        CancellationToken cancellationToken = default) =>
        PostAsync("v1/activate", request, cancellationToken);

    public Task<LicenseServiceResponse> ValidateAsync(
        ValidateLicenseRequest request,
        CancellationToken cancellationToken = default) =>
        PostAsync("v1/validate", request, cancellationToken);

    public Task<LicenseServiceResponse> DeactivateAsync(
        DeactivateLicenseRequest request,
        CancellationToken cancellationToken = default) =>
        PostAsync("v1/deactivate", request, cancellationToken);

    // Status mapping happens here first: a redirect status is rejected before the body is read.
    private async Task<LicenseServiceResponse> PostAsync<T>(
        string route,
        T request,
        CancellationToken cancellationToken)
    {
        using var response = await _client
            .PostAsJsonAsync(route, request, JsonOptions, cancellationToken)
            .ConfigureAwait(false);

        // Any 3xx status, for example 302, returns redirect_rejected here without the response
        // body being deserialized.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            return new LicenseServiceResponse(
                false,
                DateTimeOffset.UtcNow,
                null,
                null,
                "redirect_rejected",
                "The licensing service returned an unexpected redirect.");
        }
        var result = await response.Content
            .ReadFromJsonAsync<LicenseServiceResponse>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        // A token that is cancelled during the read throws here instead of letting a response be
        // returned.
        cancellationToken.ThrowIfCancellationRequested();

        if (result is null)
        {
            return new LicenseServiceResponse(
                false, DateTimeOffset.UtcNow, null, null, "invalid_response",
                "The licensing service returned an invalid response.");
        }
        // Three cases count as inconsistent. A 200 reply with Ok false that still carries a
        // license is one. A 500 reply with Ok true is another. An authorization code such as
        // "expired" is accepted only together with Ok false and status 403.
        var authorizationFailure = result.Code is "revoked_or_missing" or "expired"
            or "invalid_installation" or "version_not_allowed";
        // Keep the response type simple but make it impossible for a caller to mistake an
        // inconsistent mixture of success and authorization rejection for usable state.
        if ((!result.Ok && (result.License is not null || result.InstallationToken is not null)) ||
            (!response.IsSuccessStatusCode && result.Ok) ||
            (authorizationFailure && (result.Ok || response.StatusCode != HttpStatusCode.Forbidden)))
        {
            return new LicenseServiceResponse(
                false, DateTimeOffset.UtcNow, null, null, "invalid_response",
                "The licensing service returned an inconsistent response. Existing authorization has not been changed.");
        }
        return result;
    }
}

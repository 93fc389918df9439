/*
 * Sends activation, renewal and deactivation through one SendAsync path. A journalled intent that
 * was already committed is cleared first. A pending intent for the same operation and request id
 * is resent with its stored signed body, and a pending intent for anything else returns
 * request_pending without sending. A new request is signed with a fresh P-256 key, journalled and
 * then posted. The reply is refused unless its status, Ok flag, code and license fields agree and
 * any license verifies against the online key.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeFen.Licensing;

/// <summary>
/// The commercial service client: each request is signed, its intent is journalled before it is sent (so an
/// interrupted request is retried with the same signed body), and every returned license is checked with the
/// pinned online public key.
/// </summary>
public sealed class CommercialLicensingServiceClient : ILicensingServiceClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The most the server clock may be ahead of the local clock for a not-yet-valid license to be
    /// accepted. Example: NotBefore 10:00:03, local 10:00:00 and server 10:00:04 gives a 4-second
    /// lead, so the license is accepted with skew.
    /// </summary>
    private static readonly TimeSpan OnlineIssuanceSkewLimit = TimeSpan.FromSeconds(5);

    private readonly HttpClient _client;
    private readonly Func<string> _onlinePem;
    private readonly ICommercialRequestStore _journal;
    private readonly Func<DateTimeOffset> _currentTime;
    private readonly Uri _endpoint;

    public CommercialLicensingServiceClient(
        HttpClient transport,
        Func<string> onlinePem,
        ICommercialRequestStore journal,
        Func<DateTimeOffset>? currentTime,
        Uri endpoint)
    {
        _client = transport;
        _onlinePem = onlinePem;
        _journal = journal;
        // A null clock falls back to the current UTC time.
        _currentTime = currentTime ?? (() => DateTimeOffset.UtcNow);
        _endpoint = endpoint;
    }

    public Task<LicenseServiceResponse> ActivateAsync(
        ActivateLicenseRequest request,
        CancellationToken cancellationToken = default) =>
        SendAsync("activate", "v1/activate", request.RequestId, request, cancellationToken);

    /// <summary>
    /// Validation is signed and journalled as operation "renew", so a pending renew intent with the
    /// same request id is resent by this call.
    /// </summary>
    public Task<LicenseServiceResponse> ValidateAsync(
        ValidateLicenseRequest request,
        CancellationToken cancellationToken = default) =>
        SendAsync("renew", "v1/validate", request.RequestId, request, cancellationToken);

    public Task<LicenseServiceResponse> DeactivateAsync(
        DeactivateLicenseRequest request,
        CancellationToken cancellationToken = default) =>
        SendAsync("deactivate", "v1/deactivate", request.RequestId, request, cancellationToken);

    private async Task<LicenseServiceResponse> SendAsync<T>(
        string operation,
        string route,
        string requestId,
        T request,
        CancellationToken cancellationToken)
    {
        var intent = _journal.ReadIntent();
        // An intent whose id equals LastCommittedRequestId already has its answer stored with the
        // license state, so it is not sent again.
        if (intent is not null && string.Equals(intent.RequestId, _journal.LastCommittedRequestId, StringComparison.Ordinal))
        {
            // The answer to this intent was already committed with the license state.
            _journal.WriteIntent(null);
            intent = null;
        }

        if (intent is null)
        {
            // The key exists only for signing. The signed body is kept in the intent, so a retry
            // resends the same bytes without the key.
            using var requestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The signed payload binds the operation, the absolute endpoint URI as audience, the
            // issue time and the request.
            var payload = new CommercialOnlineRequest<T>(operation, _endpoint.AbsoluteUri, _currentTime(), request);
            intent = new CommercialRequestIntent(operation, requestId, CommercialRequestSignature.Sign(payload, requestKey));
            // The intent is journalled before the POST. If the process stops mid-request, the next
            // call with the same operation and id resends it.
            _journal.WriteIntent(intent);
        }
        else if (!string.Equals(intent.Operation, operation, StringComparison.Ordinal)
            || !string.Equals(intent.RequestId, requestId, StringComparison.Ordinal))
        {
            return new LicenseServiceResponse(
                false, _currentTime(), null, null, "request_pending",
                "An original licensing operation is unresolved. Retry it before starting a different operation.");
        }

        using var content = new StringContent(intent.Body, Encoding.UTF8, "application/json");
        using var response = await _client
            .PostAsync(new Uri(_endpoint, route), content, cancellationToken)
            .ConfigureAwait(false);

        // As in HttpLicensingServiceClient: a redirect status is rejected before the body is read.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            return new LicenseServiceResponse(
                false, _currentTime(), null, null, "redirect_rejected",
                "The licensing service returned an unexpected redirect.");
        }

        var result = await response.Content
            .ReadFromJsonAsync<LicenseServiceResponse>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        // A cancellation requested while the body was being read ends the call with an exception
        // rather than a result.
        cancellationToken.ThrowIfCancellationRequested();
        var now = _currentTime();
        if (result is null)
        {
            return new LicenseServiceResponse(
                false, now, null, null, "invalid_response",
                "The licensing service returned an invalid response.");
        }

        // These codes are accepted only as a refusal sent with status 403.
        var authorizationFailure = result.Code is "revoked_or_missing" or "expired"
            or "invalid_installation" or "version_not_allowed";
        // Rejects four combinations. They are a refusal carrying a license or token, Ok with a
        // non-success status, an authorization-failure code that is Ok or not 403, and Ok for
        // activate or renew without both a license and a non-blank token. The journal is left
        // unchanged, so the same intent can be retried.
        if ((!result.Ok && (result.License is not null || result.InstallationToken is not null)) ||
            (!response.IsSuccessStatusCode && result.Ok) ||
            (authorizationFailure && (result.Ok || response.StatusCode != HttpStatusCode.Forbidden)) ||
            (result.Ok && operation != "deactivate" && (result.License is null || string.IsNullOrWhiteSpace(result.InstallationToken))))
        {
            return new LicenseServiceResponse(
                false, now, null, null, "invalid_response",
                "The licensing service returned an inconsistent response. Existing authorization has not been changed.");
        }

        var acceptedWithSkew = false;
        if (result.License is not null)
        {
            // Only Ok replies can reach this point with a license, since refusals carrying one
            // were rejected above.
            using var onlineKey = ECDsa.Create();
            onlineKey.ImportFromPem(_onlinePem());
            if (!LicenseEnvelopeCodec.TryDecodeAndVerify(result.License, onlineKey, out var license, out _))
            {
                return new LicenseServiceResponse(
                    false, now, null, null, "invalid_response",
                    "The licensing service returned an authorization that is not signed by the commercial online key. Existing authorization has not been changed.");
            }

            // True only when the license's NotBefore is ahead of the local clock but not of the
            // server's, and the server leads by at most five seconds.
            acceptedWithSkew = license.NotBefore > now
                && result.ServerTime >= license.NotBefore
                && result.ServerTime - now <= OnlineIssuanceSkewLimit;
        }

        // A 5xx refusal keeps the intent, so the same signed body is sent on retry. A success also
        // keeps it until the caller commits and LastCommittedRequestId matches.
        if (!result.Ok && (int)response.StatusCode < 500)
        {
            // A definite refusal: the service processed the request and nothing is left to retry or commit.
            _journal.WriteIntent(null);
        }

        // The result is tagged with the journalled request id, which is what the caller commits so
        // that the next call clears the intent.
        return result with { CommercialRequestId = intent.RequestId, AcceptedWithOnlineIssuanceSkew = acceptedWithSkew };
    }

    /// <summary>
    /// The payload that is signed; the attributes fix the JSON names.
    /// </summary>
    private sealed record CommercialOnlineRequest<T>(
        [property: JsonPropertyName("operation")] string Operation,
        [property: JsonPropertyName("audience")] string Audience,
        [property: JsonPropertyName("issued_at")] DateTimeOffset IssuedAt,
        [property: JsonPropertyName("request")] T Request);
}

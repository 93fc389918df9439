/*
 * Create builds and signs an offline request with a fresh P-256 key. It returns the signed body
 * with that private key, the current state and any pending online intent as a context to keep
 * until the reply comes back. Import checks the reply's size, algorithm and offline-key signature.
 * It then checks that the reply answers exactly that request, by id and by request-key hash, for
 * this installation and environment, is processed at most five minutes ahead, and has the right
 * outcome. A completion-only reply answers the pending online request from the context instead.
 * Every mismatch throws.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeFen.Licensing;

/// <summary>
/// Offline transfer of a commercial operation: <see cref="Create"/> writes a signed request that another connected
/// device submits; <see cref="Import"/> accepts only the service's response to that request, signed with the offline key.
/// </summary>
public static class CommercialOfflineExchange
{
    /// <summary>
    /// 16,384 bytes; Import rejects empty or longer responses before parsing them.
    /// </summary>
    public const int MaximumResponseBytes = 16_384;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Lets the service clock run up to five minutes ahead. For example, ProcessedAt 12:04 passes
    /// at now 12:00, while 12:06 throws.
    /// </summary>
    private static readonly TimeSpan ProcessedAtTolerance = TimeSpan.FromMinutes(5);

    public static CommercialOfflineContext Create(
        string operation,
        string installation,
        string version,
        string device,
        PersistedLicenseState? state,
        CommercialRequestIntent? original,
        string onlinePem,
        string environment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installation);
        // OutcomeFor also serves as the list of supported operations: only activate, renew and
        // deactivate give a non-null outcome.
        if (OutcomeFor(operation) is null)
        {
            throw new ArgumentException("Offline transfer supports activation, renewal and deactivation only.", nameof(operation));
        }

        // Renewal and deactivation send the current license and a hash of the token, so both must
        // exist; activation sends neither.
        if (operation != "activate" && (state?.License is null || string.IsNullOrWhiteSpace(state.InstallationToken)))
        {
            throw new LicensingException("Offline renewal or deactivation needs this installation's current authorization.");
        }

        // A new key is made for each request. Its private half goes into the context, because
        // Import needs it to check that the reply names this key.
        using var requestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new OfflineRequest(
            "melbefen-offline-request-v1",
            operation,
            Guid.NewGuid().ToString("N"),
            environment,
            installation,
            version,
            device,
            operation == "activate" ? null : state!.License,
            operation == "activate" ? null : Sha256(state!.InstallationToken),
            original?.RequestId,
            original?.Operation,
            CommercialRequestSignature.KeySha256(onlinePem));
        var body = CommercialRequestSignature.Sign(request, requestKey);
        // The private key is exported as base64 PKCS#8 so that the context can be stored between
        // Create and Import.
        return new CommercialOfflineContext(body, Convert.ToBase64String(requestKey.ExportPkcs8PrivateKey()), state, original);
    }

    public static CommercialOfflineResult Import(
        ReadOnlyMemory<byte> response,
        CommercialOfflineContext context,
        string installation,
        string offlinePem,
        string onlinePem,
        DateTimeOffset now,
        string environment)
    {
        ArgumentNullException.ThrowIfNull(context);
        // An empty response and one over 16,384 bytes both throw before any parsing.
        if (response.Length is 0 or > MaximumResponseBytes)
        {
            throw new LicensingException("The offline response is empty or larger than 16 KiB.");
        }

        var envelope = JsonSerializer.Deserialize<SignedLicenseEnvelope>(response.Span, JsonOptions)
            ?? throw new JsonException("The offline response is empty.");
        if (!string.Equals(envelope.Algorithm, LicenseEnvelopeCodec.EcdsaP256Sha256, StringComparison.Ordinal))
        {
            throw new LicensingException("The offline response uses an unsupported signature algorithm.");
        }

        // Invalid base64 throws a FormatException here, which is not wrapped in
        // LicensingException.
        var payloadBytes = Convert.FromBase64String(envelope.PayloadBase64);
        using (var offlineKey = ECDsa.Create())
        {
            offlineKey.ImportFromPem(offlinePem);
            // The DER signature is checked over the raw payload bytes before any field of the
            // payload is read.
            if (!offlineKey.VerifyData(payloadBytes, Convert.FromBase64String(envelope.SignatureBase64),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                throw new LicensingException("The offline response is not signed by the commercial offline key.");
            }
        }

        var answer = JsonSerializer.Deserialize<OfflineResponse>(payloadBytes, JsonOptions)
            ?? throw new JsonException("The offline response payload is empty.");
        // The request is read back from the stored signed body, so its id and installation are the
        // ones that were actually sent.
        var request = CommercialRequestSignature.ReadPayload<OfflineRequest>(context.RequestUtf8);
        using var requestKey = ECDsa.Create();
        // The request key is imported again to compute its hash. A reply that repeats the request
        // id but names another key is rejected.
        requestKey.ImportPkcs8PrivateKey(Convert.FromBase64String(context.PrivateKeyBase64), out _);
        if (!string.Equals(answer.RequestId, request.RequestId, StringComparison.Ordinal)
            || !string.Equals(answer.RequestKeySha256, CommercialRequestSignature.KeySha256(requestKey), StringComparison.Ordinal))
        {
            throw new LicensingException("The offline response belongs to a different request.");
        }

        // Both the reply and the stored request must name this installation.
        if (!string.Equals(answer.InstallationId, installation, StringComparison.Ordinal)
            || !string.Equals(request.InstallationId, installation, StringComparison.Ordinal))
        {
            throw new LicensingException("The offline response belongs to another installation.");
        }

        if (!string.Equals(answer.Environment, environment, StringComparison.Ordinal))
        {
            throw new LicensingException("The offline response is for a different licensing environment.");
        }

        // Only the future is bounded; an old ProcessedAt is accepted.
        if (answer.ProcessedAt > now + ProcessedAtTolerance)
        {
            throw new LicensingException("The offline response was processed in the future. Check the system clock.");
        }

        // A completion-only response reports that the original online request was processed; its authorization
        // was then issued online and carries the online signature.
        var completedOperation = request.Operation;
        // A completion-only reply is compared against the original online operation. For example,
        // a renew request completing an earlier activate must report "activated".
        if (answer.CompletionOnly)
        {
            if (context.OriginalOnline is null
                || !string.Equals(answer.OriginalOnlineRequestId, context.OriginalOnline.RequestId, StringComparison.Ordinal))
            {
                throw new LicensingException("The offline response completes an online request this installation did not send.");
            }

            completedOperation = context.OriginalOnline.Operation;
        }
        else if (answer.OriginalOnlineRequestId is not null)
        {
            throw new LicensingException("The offline response is inconsistent.");
        }

        if (!string.Equals(answer.Outcome, OutcomeFor(completedOperation), StringComparison.Ordinal))
        {
            throw new LicensingException("The offline response does not answer the requested operation.");
        }

        // A deactivation carries neither an authorization nor a token; every other outcome needs
        // both.
        if (answer.Outcome == "deactivated")
        {
            if (answer.Authorization is not null || answer.InstallationToken is not null)
            {
                throw new LicensingException("The offline response is inconsistent.");
            }
        }
        else
        {
            if (answer.Authorization is null || string.IsNullOrWhiteSpace(answer.InstallationToken))
            {
                throw new LicensingException("The offline response carries no authorization.");
            }

            using var authorizationKey = ECDsa.Create();
            // Completion-only authorizations were issued online and are verified with the online
            // key; all others are verified with the offline key.
            authorizationKey.ImportFromPem(answer.CompletionOnly ? onlinePem : offlinePem);
            if (!LicenseEnvelopeCodec.TryDecodeAndVerify(answer.Authorization, authorizationKey, out var license, out _))
            {
                throw new LicensingException("The offline response carries an authorization with an invalid signature.");
            }

            // The verified license itself must also name this installation and environment, in
            // addition to the reply fields checked above.
            if (!string.Equals(license.InstallationId, installation, StringComparison.Ordinal)
                || !string.Equals(license.Environment, environment, StringComparison.Ordinal))
            {
                throw new LicensingException("The offline authorization belongs to another installation or environment.");
            }
        }

        // The result is returned as is; Import changes no stored state.
        return new CommercialOfflineResult(
            answer.RequestId,
            answer.PurchaseId,
            answer.Outcome,
            answer.CompletionOnly,
            answer.ProcessedAt,
            answer.Authorization,
            answer.InstallationToken,
            answer.OriginalOnlineRequestId);
    }

    /// <summary>
    /// Returns null for any other operation, including null.
    /// </summary>
    private static string? OutcomeFor(string? operation) => operation switch
    {
        "activate" => "activated",
        "renew" => "renewed",
        "deactivate" => "deactivated",
        _ => null
    };

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text; Create sends this hash instead of the installation
    /// token.
    /// </summary>
    private static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// The schema string marks the format, and the attributes fix the JSON names that the service
    /// reads.
    /// </summary>
    private sealed record OfflineRequest(
        [property: JsonPropertyName("schema")] string Schema,
        [property: JsonPropertyName("operation")] string Operation,
        [property: JsonPropertyName("request_id")] string RequestId,
        [property: JsonPropertyName("environment")] string Environment,
        [property: JsonPropertyName("installation_id")] string InstallationId,
        [property: JsonPropertyName("app_version")] string ApplicationVersion,
        [property: JsonPropertyName("device_name")] string DeviceName,
        [property: JsonPropertyName("license")] SignedLicenseEnvelope? License,
        [property: JsonPropertyName("installation_token_sha256")] string? InstallationTokenSha256,
        [property: JsonPropertyName("original_request_id")] string? OriginalRequestId,
        [property: JsonPropertyName("original_operation")] string? OriginalOperation,
        [property: JsonPropertyName("online_key_sha256")] string OnlineKeySha256);

    /// <summary>The signed payload of an offline response.</summary>
    internal sealed record OfflineResponse(
        [property: JsonPropertyName("request_id")] string RequestId,
        [property: JsonPropertyName("request_key_sha256")] string RequestKeySha256,
        [property: JsonPropertyName("installation_id")] string InstallationId,
        [property: JsonPropertyName("environment")] string Environment,
        [property: JsonPropertyName("purchase_id")] string PurchaseId,
        [property: JsonPropertyName("outcome")] string Outcome,
        [property: JsonPropertyName("completion_only")] bool CompletionOnly,
        [property: JsonPropertyName("processed_at")] DateTimeOffset ProcessedAt,
        [property: JsonPropertyName("authorization")] SignedLicenseEnvelope? Authorization,
        [property: JsonPropertyName("installation_token")] string? InstallationToken,
        [property: JsonPropertyName("original_online_request_id")] string? OriginalOnlineRequestId);
}

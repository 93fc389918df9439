/*
 * Defines the JSON shapes for licensing: a signed envelope holding an algorithm name with base64
 * payload and signature, the local state that wraps it with timing marks, the inputs to a
 * validation, and its result. The result factories keep the fields consistent: Valid pairs failure
 * None with a grace end, and Invalid leaves the grace end null.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeFen.Licensing;

public sealed record SignedLicenseEnvelope(
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("payload")] string PayloadBase64,
    [property: JsonPropertyName("signature")] string SignatureBase64);

/// <summary>
/// Null request ids are left out when writing, so state with no completed request carries no such
/// keys.
/// </summary>
public sealed record PersistedLicenseState(
    SignedLicenseEnvelope License,
    string InstallationToken,
    DateTimeOffset LastServerTime,
    DateTimeOffset LastSuccessfulValidation,
    DateTimeOffset HighestObservedTime,
    bool RevocationPending = false,
    IReadOnlyList<string> DeniedApplicationVersions = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string CompletedCommercialRequestId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string CompletedCommercialOfflineRequestId = null)
{
    /// <summary>
    /// False is not written, so the key appears only when set; a missing key reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AcceptedWithOnlineIssuanceSkew { get; init; }
}

public sealed record LicenseValidationContext(
    string Product,
    string Edition,
    string Channel,
    string InstallationId,
    string ApplicationVersion,
    DateTimeOffset CurrentTime,
    TimeSpan ClockRollbackTolerance,
    string AuthorizationEnvironment = null);

public sealed record LicenseValidationResult(
    bool IsValid,
    LicenseFailure Failure,
    string Message,
    LicensePayload License,
    DateTimeOffset? OfflineGraceEnds)
{
    /// <summary>
    /// Neither factory sets this, so it stays false unless a caller adds it with a with-expression.
    /// </summary>
    public bool OnlineValidationSucceeded { get; init; }

    public static LicenseValidationResult Valid(
        LicensePayload license,
        DateTimeOffset graceEnds,
        string message = "License is valid.")
    {
        return new(true, LicenseFailure.None, message, license, graceEnds);
    }

    public static LicenseValidationResult Invalid(
        LicenseFailure failure,
        string message,
        LicensePayload license = null)
    {
        return new(false, failure, message, license, null);
    }
}

/*
 * Turns license payloads into signed envelopes and back. Sign serializes the payload to JSON with
 * web defaults and signs those exact bytes. TryDecodeAndVerify checks the algorithm label and the
 * signature over the decoded bytes before deserializing them.
 */
namespace MelbeFen.Licensing;

using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

public static class LicenseEnvelopeCodec {
    public const string EcdsaP256Sha256 = "ECDSA_P256_SHA256";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static SignedLicenseEnvelope Sign(LicensePayload payload, ECDsa privateKey) {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(privateKey);
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        // Signatures use the DER sequence format, and verification must use the same format.
        var signature = privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new SignedLicenseEnvelope(EcdsaP256Sha256, Convert.ToBase64String(payloadBytes), Convert.ToBase64String(signature));
    }

    public static bool TryDecodeAndVerify(SignedLicenseEnvelope envelope, ECDsa publicKey, [NotNullWhen(true)] out LicensePayload? payload, out LicenseFailure failure) {
        payload = null;
        // Malformed is the default, so a null payload or any caught exception reports Malformed.
        failure = LicenseFailure.Malformed;
        if (!string.Equals(envelope.Algorithm, EcdsaP256Sha256, StringComparison.Ordinal)) {
            failure = LicenseFailure.UnsupportedSignature;
            return false;
        }
        try {
            var payloadBytes = Convert.FromBase64String(envelope.PayloadBase64);
            var signature = Convert.FromBase64String(envelope.SignatureBase64);
            // The signature is checked on the raw bytes before any JSON parsing, so unsigned
            // content is never deserialized.
            if (!publicKey.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) {
                failure = LicenseFailure.InvalidSignature;
                return false;
            }
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, JsonOptions);
            // A payload of JSON null deserializes to null and fails here.
            if (payload is null)
                return false;
            failure = LicenseFailure.None;
            return true;
        } catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException or ArgumentException) {
            return false;
        }
    }
}

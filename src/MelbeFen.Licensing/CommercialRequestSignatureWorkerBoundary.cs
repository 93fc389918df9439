/*
 * Serializes a payload to JSON, signs those exact bytes with ECDSA P-256 over SHA-256, and wraps
 * payload, signature and signer public key as base64 in one JSON body. ReadPayload only unwraps
 * and deserializes the payload. KeySha256 gives a lowercase hex SHA-256 fingerprint of a public
 * key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeFen.Licensing;

public sealed record CommercialRequestIntent(string Operation, string RequestId, string Body);

/// <summary>The body of a signed commercial request: the request JSON, its signature and the request key that made it.</summary>
public sealed record SignedCommercialRequest(
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("payload")] string PayloadBase64,
    [property: JsonPropertyName("signature")] string SignatureBase64,
    [property: JsonPropertyName("request_key")] string RequestKeyBase64);

/// <summary>Signs commercial requests with a P-256 key made for that one request; a retry sends the same signed body again.</summary>
internal static class CommercialRequestSignature
{
    /// <summary>
    /// Signing and reading share these web defaults, so property names match in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static string Sign<T>(T payload, ECDsa requestKey)
    {
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        // The signature covers the serialized bytes, which are sent as base64 rather than
        // re-serialized, so a verifier sees exactly what was signed.
        var signature = requestKey.SignData(payloadBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(
            new SignedCommercialRequest(
                LicenseEnvelopeCodec.EcdsaP256Sha256,
                Convert.ToBase64String(payloadBytes),
                Convert.ToBase64String(signature),
                Convert.ToBase64String(requestKey.ExportSubjectPublicKeyInfo())),
            JsonOptions);
    }

    internal static T ReadPayload<T>(string body)
    {
        // A literal "null" body deserializes to null and raises JsonException here.
        var request = JsonSerializer.Deserialize<SignedCommercialRequest>(body, JsonOptions)
            ?? throw new JsonException("The signed commercial request is empty.");
        return JsonSerializer.Deserialize<T>(Convert.FromBase64String(request.PayloadBase64), JsonOptions)
            ?? throw new JsonException("The signed commercial request payload is empty.");
    }

    /// <summary>
    /// Hashes the same SubjectPublicKeyInfo bytes that Sign places in request_key.
    /// </summary>
    internal static string KeySha256(ECDsa key) =>
        Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    internal static string KeySha256(string publicKeyPem)
    {
        // The temporary key is disposed once hashed.
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        return KeySha256(key);
    }
}

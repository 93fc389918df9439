/*
 * Two sealed records hold offline commercial licensing data, a context and a processed result,
 * both immutable with value-based equality.
 */
using System;

namespace MelbeFen.Licensing;

public sealed record CommercialOfflineContext(
    string RequestUtf8,
    string PrivateKeyBase64,
    PersistedLicenseState OriginalState,
    CommercialRequestIntent OriginalOnline);

/// <summary>
/// Positional parameters become init-only properties, so changing any field needs a with-expression
/// that copies the record.
/// </summary>
public sealed record CommercialOfflineResult(
    string RequestId,
    string PurchaseId,
    string Outcome,
    bool CompletionOnly,
    DateTimeOffset ProcessedAt,
    SignedLicenseEnvelope Authorization,
    string InstallationToken,
    string OriginalOnlineRequestId);

/*
 * Decides whether a stored license may run this build. Validate takes a lock, then ValidateCore
 * checks the signed envelope with the imported public key and runs ordered policy checks. Those
 * checks cover revocation, product, edition, channel, environment, installation, clock rollback,
 * the validity window, the version range, denied versions and the offline grace period. The first
 * failure becomes an invalid result, and passing every check yields a valid result with a deadline
 * and a message. The "commercial" channel adds rules: a fixed claim shape, a matching environment
 * and a deadline tied to expiry. SemanticVersion parses and orders the version strings that the
 * range checks compare.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MelbeFen.Licensing;

public sealed partial class LicensePolicyValidator : IDisposable
{
    /// <summary>
    /// Imported once in the constructor and owned by this instance. Validation uses it both to
    /// verify signatures and to read its curve, and Dispose releases it.
    /// </summary>
    private readonly ECDsa _publicKey;
    /// <summary>
    /// Validate and Dispose both lock on this object, so the key cannot be disposed while a
    /// validation is using it.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;
    /// <summary>
    /// Skips the curve check at construction. HasCommercialClaims still rejects commercial licenses
    /// when the key is on another curve.
    /// </summary>
    public LicensePolicyValidator(string publicKeyPem)
        : this(publicKeyPem, requireCommercialTrust: false)
    {
    }
    public LicensePolicyValidator(string publicKeyPem, bool requireCommercialTrust)
    {
        // Rejects a null, empty or whitespace PEM before any key object is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        _publicKey = ECDsa.Create();
        try
        {
            _publicKey.ImportFromPem(publicKeyPem);
            // Checking the curve here makes a wrong key fail at startup. The exception message
            // identifies this OID as P-256.
            if (requireCommercialTrust)
            {
                var parameters = _publicKey.ExportParameters(false);
                if (parameters.Curve.Oid.Value != "1.2.840.10045.3.1.7")
                {
                    throw new CryptographicException("Commercial licensing requires a pinned P-256 public key.");
                }
            }
        }
        catch
        {
            // A constructor that throws leaves no object for anyone to dispose, so the key is
            // released here whether the import failed or the curve did not match.
            _publicKey.Dispose();
            throw;
        }
    }
    public LicenseValidationResult Validate(
        PersistedLicenseState state,
        LicenseValidationContext context)
    {
        lock (_gate)
        {
            // Validating after Dispose throws instead of using a released key.
            ObjectDisposedException.ThrowIf(_disposed, this);
            return ValidateCore(state, context);
        }
    }
    /// <summary>
    /// Order decides which failure is reported. A missing state, a null license or a failed
    /// envelope returns no license; every later failure carries the decoded payload.
    /// </summary>
    private LicenseValidationResult ValidateCore(
        PersistedLicenseState state,
        LicenseValidationContext context)
    {
        if (state is null)
        {
            return LicenseValidationResult.Invalid(
                LicenseFailure.Missing,
                "Activation is required.",
                null);
        }

        if (state.License is null)
        {
            return LicenseValidationResult.Invalid(
                LicenseFailure.Malformed,
                "The stored license is damaged.",
                null);
        }

        if (!LicenseEnvelopeCodec.TryDecodeAndVerify(
            state.License,
            _publicKey,
            out var license,
            out var failure))
        {
            // MessageFor maps the codec's failure code to text; codes other than the two signature
            // failures read as a damaged license.
            return LicenseValidationResult.Invalid(failure, MessageFor(failure), null);
        }

        // Captures the decoded license so that every policy failure below reports it.
        LicenseValidationResult Invalid(LicenseFailure failureCode, string failureMessage)
        {
            return LicenseValidationResult.Invalid(failureCode, failureMessage, license);
        }

        if (state.RevocationPending)
        {
            // A pending revocation fails a license that is otherwise well formed, before any claim
            // is compared.
            return Invalid(LicenseFailure.Revoked, "This authorization is no longer active. Activation is required.");
        }

        if (!EqualsOrdinal(license.Product, context.Product))
        {
            return Invalid(LicenseFailure.WrongProduct, "This license is for a different product.");
        }

        if (!EqualsOrdinal(license.Edition, context.Edition))
        {
            return Invalid(LicenseFailure.WrongEdition, "This license is for a different edition.");
        }

        if (!EqualsOrdinal(license.Channel, context.Channel))
        {
            return Invalid(LicenseFailure.WrongChannel, "This license is for a different release channel.");
        }

        // license.Channel already equals context.Channel, so the license itself is commercial when
        // this flag is true.
        var commercialPolicy = EqualsOrdinal(context.Channel, "commercial");
        // The context environment must be exactly "sandbox" or "production" and must equal the
        // license's environment; a null or any other value fails.
        if (commercialPolicy
            &&
            (context.AuthorizationEnvironment is not ("sandbox" or "production")
            || !EqualsOrdinal(license.Environment, context.AuthorizationEnvironment)))
        {
            return Invalid(LicenseFailure.WrongEnvironment, "This authorization is for a different licensing environment.");
        }

        if (commercialPolicy && !HasCommercialClaims(license))
        {
            return Invalid(LicenseFailure.Malformed, "The commercial authorization has invalid rights or lifetime claims.");
        }

        if (!EqualsOrdinal(license.InstallationId, context.InstallationId))
        {
            return Invalid(LicenseFailure.WrongInstallation, "This activation belongs to another installation.");
        }

        // Example: HighestObservedTime is 10:00 and the tolerance is 5 minutes. A current time of
        // 9:54 gives 9:59, which is below 10:00, so the check reports rollback; 9:56 gives 10:01
        // and passes. LastServerTime is checked the same way.
        if (context.CurrentTime + context.ClockRollbackTolerance < state.HighestObservedTime
            || context.CurrentTime + context.ClockRollbackTolerance < state.LastServerTime)
        {
            return Invalid(LicenseFailure.ClockRollback, "The system clock appears to have moved backward. Connect to validate online.");
        }

        // Lets a commercial license issued online run while the local clock still lags slightly.
        // Example: NotBefore is 12:00:00, LastServerTime is 12:00:01 and CurrentTime is 11:59:58.
        // The 3-second gap is within the 5-second limit, so NotYetValid is skipped, provided the
        // state was accepted with skew and HighestObservedTime is still before NotBefore.
        var acceptedOnlineIssuanceSkew =
            commercialPolicy
            && state.AcceptedWithOnlineIssuanceSkew
            && state.HighestObservedTime < license.NotBefore
            && state.LastServerTime >= license.NotBefore
            && state.LastServerTime - context.CurrentTime <= OnlineIssuanceSkewLimit;

        if (context.CurrentTime < license.NotBefore && !acceptedOnlineIssuanceSkew)
        {
            return Invalid(LicenseFailure.NotYetValid, "This license is not valid yet.");
        }

        if (license.ExpiresAt is { } expiresAt)
        {
            // Non-commercial licenses expire only after ExpiresAt; commercial ones already expire
            // at that exact instant.
            if (context.CurrentTime > expiresAt || (commercialPolicy && context.CurrentTime == expiresAt))
            {
                return Invalid(LicenseFailure.Expired, "This license has expired.");
            }
        }

        // A minimum or application version that cannot be parsed counts as too old.
        // Short-circuiting also guarantees that currentVersion is parsed for the checks below.
        if (!SemanticVersion.TryParse(license.MinimumVersion, out var minimumVersion)
            || !SemanticVersion.TryParse(context.ApplicationVersion, out var currentVersion)
            || currentVersion.CompareTo(minimumVersion) < 0)
        {
            return Invalid(LicenseFailure.VersionTooOld, "This build is older than the licensed version range.");
        }

        // The maximum is inclusive unless MaximumVersionExclusive is set. Example: with an
        // exclusive maximum of 2.0.0-0, 1.9.9 passes. 2.0.0-alpha is rejected because a numeric
        // identifier sorts below an alphanumeric one, which puts 2.0.0-0 below it.
        if (!SemanticVersion.TryParse(license.MaximumVersion, out var maximumVersion)
            || currentVersion.CompareTo(maximumVersion) > 0
            || (license.MaximumVersionExclusive && currentVersion.CompareTo(maximumVersion) == 0))
        {
            return Invalid(LicenseFailure.VersionTooNew, "This build is newer than the licensed version range.");
        }

        // A null list is skipped and entries that do not parse are ignored. Matching uses version
        // precedence, so 1.2.0+a is denied by the entry 1.2.0+b.
        if (state.DeniedApplicationVersions?.Any(value =>
            SemanticVersion.TryParse(value, out var denied)
            && currentVersion.CompareTo(denied) == 0) == true)
        {
            return Invalid(LicenseFailure.Revoked, "This authorization is not active for this application version. Activation is required.");
        }

        // For commercial licenses the deadline is ExpiresAt, which HasCommercialClaims has already
        // required to be non-null. For other licenses it is the last successful validation plus
        // MaxOfflineDays.
        var offlineExpires = commercialPolicy ? license.ExpiresAt.Value
            : state.LastSuccessfulValidation.AddDays(license.MaxOfflineDays);
        if (context.CurrentTime > offlineExpires)
        {
            return Invalid(LicenseFailure.OfflineGraceExpired, "Online validation is required.");
        }

        // The commercial reminder is chosen first, when at most 14 days remain. Otherwise the beta
        // channel warns when at most 7 days remain, and every other case gets the plain text.
        var message = commercialPolicy && offlineExpires - context.CurrentTime <= TimeSpan.FromDays(14)
            ? $"Renew this authorization by {offlineExpires.LocalDateTime:g}. Use online renewal or transfer a renewal file through my.melbefen.example."
            : EqualsOrdinal(license.Channel, "beta") && offlineExpires <= context.CurrentTime.AddDays(7)
                ? $"Online verification is required by {offlineExpires.LocalDateTime:g}."
                : "License is valid.";
        return LicenseValidationResult.Valid(license, offlineExpires, message);
    }
    /// <summary>
    /// Repeated calls return without disposing the key a second time.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _publicKey.Dispose();
        }
    }
    /// <summary>
    /// The largest gap by which LastServerTime may lead the local clock when online-issuance skew
    /// is accepted.
    /// </summary>
    private static readonly TimeSpan OnlineIssuanceSkewLimit =
        TimeSpan.FromSeconds(5);

    /// <summary>
    /// Accepts only one exact claim shape. The key must be on the pinned curve, and the id must be
    /// "txn_" followed by 26 lowercase letters or digits. NotBefore must equal IssuedAt, every
    /// offset must be UTC, the lifetime must be exactly 90 days and MaxOfflineDays must be 90. For
    /// example, a minimum of "3.0.0" requires a maximum of "4.0.0-0" with the exclusive flag, the
    /// scope "purchased-major-3" and the single feature "pro".
    /// </summary>
    private bool HasCommercialClaims(LicensePayload license)
    {
        // The curve is checked again here because the two-argument constructor does not require
        // commercial trust.
        var parameters = _publicKey.ExportParameters(false);
        if (parameters.Curve.Oid.Value != "1.2.840.10045.3.1.7"
            || license.LicenseId is null
            || !Regex.IsMatch(license.LicenseId, "\\Atxn_[a-z0-9]{26}\\z", RegexOptions.CultureInvariant)
            || license.NotBefore != license.IssuedAt
            || license.IssuedAt.Offset != TimeSpan.Zero
            || license.NotBefore.Offset != TimeSpan.Zero
            || license.ExpiresAt is null
            || license.ExpiresAt.Value.Offset != TimeSpan.Zero
            || license.ExpiresAt.Value - license.IssuedAt != TimeSpan.FromDays(90)
            || license.MaxOfflineDays != 90
            || !SemanticVersion.TryParse(license.MinimumVersion, out var minimum)
            || minimum.Major < 1
            || minimum.Major > 9999
            || minimum.Minor != 0 || minimum.Patch != 0 || minimum.PreRelease.Count != 0
            || !EqualsOrdinal(license.MinimumVersion, $"{minimum.Major}.0.0")
            || !EqualsOrdinal(license.MaximumVersion, $"{minimum.Major + 1}.0.0-0")
            || !license.MaximumVersionExclusive
            || !EqualsOrdinal(license.AuthorizationScope, $"purchased-major-{minimum.Major}")
            || license.Features is null
            || license.Features.Count != 1
            || !EqualsOrdinal(license.Features[0], "pro"))
        {
            return false;
        }

        return true;
    }
}

/// <summary>A semantic version (major.minor.patch[-pre.release][+build]) with SemVer precedence.</summary>
public sealed record SemanticVersion(
        int Major,
        int Minor,
        int Patch,
        IReadOnlyList<string> PreRelease) : IComparable<SemanticVersion>
    {
        /// <summary>The four-part System.Version text of the release (pre-release and build metadata dropped).</summary>
        public string LegacyVersionText => new Version(Major, Minor, Patch, 0).ToString();

        /// <summary>
        /// Example: "1.2.3-beta.2+abc" gives 1, 2, 3 with the pre-release identifiers [beta, 2].
        /// "1.2" fails because exactly three non-negative numbers are required.
        /// </summary>
        public static bool TryParse(string? value, [NotNullWhen(true)] out SemanticVersion? version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Build metadata is intentionally excluded from precedence.
            var withoutMetadata = value.Split('+', 2)[0];
            // Splitting at the first hyphen only keeps later hyphens inside the pre-release, so
            // "1.0.0-rc-1" yields the single identifier "rc-1".
            var releaseAndPreRelease = withoutMetadata.Split('-', 2);
            var release = releaseAndPreRelease[0].Split('.');
            if (release.Length != 3
                || !int.TryParse(release[0], out var major)
                || !int.TryParse(release[1], out var minor)
                || !int.TryParse(release[2], out var patch)
                || major < 0
                || minor < 0
                || patch < 0)
            {
                return false;
            }

            var preRelease = releaseAndPreRelease.Length == 2
                ? releaseAndPreRelease[1].Split('.')
                : [];
            // Empty identifiers, as in "1.0.0-" or "1.0.0-a..b", make the whole parse fail.
            if (preRelease.Any(string.IsNullOrWhiteSpace))
            {
                return false;
            }

            version = new SemanticVersion(major, minor, patch, preRelease);
            return true;
        }
        /// <summary>
        /// Example ordering: 1.0.0-alpha &lt; 1.0.0-alpha.1 &lt; 1.0.0-beta &lt; 1.0.0. Numeric
        /// identifiers compare as numbers and sort before alphanumeric ones. A release ranks above
        /// its pre-releases, and when one list is a prefix of the other, the longer list ranks
        /// higher.
        /// </summary>
        public int CompareTo(SemanticVersion? other)
        {
            // Any version sorts above null.
            if (other is null) return 1;
            var core = Major.CompareTo(other.Major);
            if (core == 0) core = Minor.CompareTo(other.Minor);
            if (core == 0) core = Patch.CompareTo(other.Patch);
            if (core != 0) return core;
            if (PreRelease.Count == 0) return other.PreRelease.Count == 0 ? 0 : 1;
            if (other.PreRelease.Count == 0) return -1;
            for (var index = 0; index < Math.Min(PreRelease.Count, other.PreRelease.Count); index++)
            {
                var left = PreRelease[index];
                var right = other.PreRelease[index];
                var leftNumeric = int.TryParse(left, out var leftValue);
                var rightNumeric = int.TryParse(right, out var rightValue);
                var comparison = leftNumeric && rightNumeric ? leftValue.CompareTo(rightValue)
                    : leftNumeric ? -1 : rightNumeric ? 1 : string.CompareOrdinal(left, right);
                if (comparison != 0) return comparison;
            }
            return PreRelease.Count.CompareTo(other.PreRelease.Count);
        }
    }

public sealed partial class LicensePolicyValidator
{

    /// <summary>
    /// The comparison is case-sensitive and culture-free, and null equals only null.
    /// </summary>
    private static bool EqualsOrdinal(string? left, string? right)
    {
        return string.Equals(left, right, StringComparison.Ordinal);
    }

    private static string MessageFor(LicenseFailure failure)
    {
        return failure switch
        {
            LicenseFailure.UnsupportedSignature => "The license uses an unsupported signature algorithm.",
            LicenseFailure.InvalidSignature => "The license signature is invalid.",
            _ => "The stored license is damaged."
        };
    }
}

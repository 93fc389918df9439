/*
 * Manages the Pro license on this installation. Persisted state, the journalled online intent and
 * any offline transfer context live in DesktopLicenseStateStore. Status validates that state under
 * the production trust and publishes the result to the shared DesktopAuthorizationState. Online
 * operations go through SendAsync, which takes an operation token before the request, and Apply,
 * which applies the answer under the state lock only if that token is still accepted. Offline
 * export and import also work under that lock. Without trust material the validator, transport and
 * client stay null, and each entry point returns Unavailable or null.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelbeFen.Licensing;
using MelbeFen.Platform;

namespace MelbeFen.Desktop;

/// <summary>
/// The Pro program's commercial license: keeps the protected state, validates it with the build's pinned production
/// trust (<see cref="LicensingEndpointPolicy.LoadProduction"/>), and runs activation, renewal, deactivation and offline
/// transfer. A build without its embedded trust material cannot activate and reports that.
/// </summary>
internal sealed class DesktopLicenseManager : IDisposable
{
    internal const string Product = "melbefen";
    internal const string Edition = "pro";
    private const string Channel = "commercial";
    /// <summary>
    /// Passed to the validation context for judging clock changes; HighestObservedTime supplies the
    /// reference time.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Used by IsOnlineValidationDue: a renewal is due one day after the last successful
    /// validation.
    /// </summary>
    private static readonly TimeSpan OnlineValidationInterval = TimeSpan.FromDays(1);

    private readonly DesktopLicenseStateStore _store;
    private readonly CommercialProductionTrust? _trust;
    private readonly string? _trustFailure;
    private readonly LicensePolicyValidator? _validator;
    /// <summary>
    /// Null, like the validator and the client, when the trust could not be loaded.
    /// </summary>
    private readonly HttpClient? _transport;
    private readonly CommercialLicensingServiceClient? _client;
    private readonly DesktopAuthorizationSynchronization _synchronization;
    /// <summary>
    /// Its Gate is the lock used for operation tokens and publishing, and it is handed to
    /// EnterState for store access.
    /// </summary>
    private readonly DesktopAuthorizationState _authorization = DesktopAuthorizationState.Shared;
    private readonly string _version = ApplicationVersion();
    /// <summary>
    /// Filled on first use by Identity(), so the store creates or reads the identity once per
    /// manager.
    /// </summary>
    private InstallationIdentity? _identity;
    private Exception? _keychainReadFailure;
    private bool _disposed;

    /// <summary>
    /// The outcomes of RetryKeychainAccessAsync. Restored means ordinary reads work again.
    /// TemporaryAccess means the retry read once but a normal read still fails. Unavailable means
    /// no retry could run.
    /// </summary>
    public enum KeychainRetryResult
    {
        Restored,
        TemporaryAccess,
        Unavailable
    }

    public DesktopLicenseManager()
    {
        _store = new DesktopLicenseStateStore();
        try
        {
            // Only the listed exception types mark the build as untrusted; any other exception
            // escapes the constructor.
            _trust = LicensingEndpointPolicy.LoadProduction();
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or KeyNotFoundException
            or InvalidOperationException or ArgumentException or CryptographicException)
        {
            _trustFailure = exception.Message;
        }

        // Created even without trust, against the default endpoint, so status reads can still take
        // the state lock.
        _synchronization = new DesktopAuthorizationSynchronization(
            Path.Combine(DesktopPlatformPaths.GetApplicationDataDirectory(), LicensingEndpointPolicy.StateDirectory),
            _trust?.Endpoint.AbsoluteUri ?? LicensingEndpointPolicy.DefaultEndpoint);
        if (_trust is null)
        {
            return;
        }

        _validator = _trust.CreateOnlineValidator();
        _transport = new HttpClient(LicensingEndpointPolicy.CreateTransport()) { Timeout = TimeSpan.FromSeconds(15) };
        _client = _trust.CreateOnlineClient(_transport, _store);
    }

    internal static string ApplicationVersion() => Program.ApplicationVersion();

    /// <summary>
    /// Example: 2.1.0-beta.3 gives beta and 2.1.0-alpha.12 gives alpha. 2.1.0-rc.1, 2.1.0-beta or
    /// 2.1.0-beta.x give commercial.
    /// </summary>
    internal static string LicenseChannelForVersion(string version)
        => SemanticVersion.TryParse(version, out var parsed)
           && parsed.PreRelease.Count == 2
           && parsed.PreRelease[0] is "alpha" or "beta"
           && parsed.PreRelease[1].All(char.IsAsciiDigit)
            ? parsed.PreRelease[0]
            : "commercial";

    /// <summary>
    /// Needs both a recorded read failure and a store that supports retries.
    /// </summary>
    internal bool CanRetryKeychainAccess => _keychainReadFailure is not null && _store.SupportsKeychainRetry;

    /// <summary>The journalled online operation awaiting its answer (<c>activate</c>, <c>renew</c>, <c>deactivate</c>),
    /// or <c>unavailable</c> when the journal cannot be read.</summary>
    internal string? PendingCommercialOperation
    {
        get
        {
            try
            {
                return _store.ReadIntent()?.Operation;
            }
            catch (Exception exception) when (IsStorageFailure(exception))
            {
                NoteKeychainReadFailure(exception);
                // The "unavailable" value is returned in place of an exception, and the failure is
                // recorded for a keychain retry.
                return "unavailable";
            }
        }
    }

    /// <summary>
    /// Observing time can raise and save HighestObservedTime; the other variant only reads.
    /// </summary>
    internal LicenseValidationResult GetStatus() => Status(observeTime: true);

    internal LicenseValidationResult GetStatusWithoutObservingTime() => Status(observeTime: false);

    internal bool IsOnlineValidationDue()
    {
        if (_trust is null)
        {
            return false;
        }

        try
        {
            var state = _store.Load();
            // Example: a last success 25 hours ago makes a renewal due, unless a revocation is
            // pending.
            return state?.License is not null && !state.RevocationPending
                && DateTimeOffset.UtcNow - state.LastSuccessfulValidation >= OnlineValidationInterval;
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            NoteKeychainReadFailure(exception);
            return false;
        }
    }

    internal bool HasUnresolvedOfflineTransfer() => _store.ReadOffline() is not null;

    /// <summary>
    /// ??= keeps the first failure; later failures do not replace it.
    /// </summary>
    internal void NoteKeychainReadFailure(Exception exception) => _keychainReadFailure ??= exception;

    internal async Task<LicenseValidationResult> ActivateAsync(string code)
    {
        if (_client is null)
        {
            return Unavailable();
        }

        code = code.Trim();
        if (code.Length == 0)
        {
            return LicenseValidationResult.Invalid(LicenseFailure.Missing, "Enter the activation code from your purchase.");
        }

        var identity = Identity();
        // The identity is obtained first; activation stops if the store reports it cannot persist
        // that identity.
        if (!_store.IdentityPersistenceAvailable)
        {
            return LicenseValidationResult.Invalid(LicenseFailure.Missing,
                "This installation's identity cannot be kept in secure storage, so it cannot be activated. Repair secure storage and try again.");
        }

        var request = new ActivateLicenseRequest(code, identity.InstallationId, _version, Channel, DeviceName, NewRequestId());
        // Every activation gets a fresh request id and counts as an explicit change.
        return await SendAsync(identity, "activate", explicitChange: true, () => _client.ActivateAsync(request)).ConfigureAwait(false);
    }

    internal async Task<LicenseValidationResult> ValidateOnlineAsync(bool explicitChange = false)
    {
        if (_client is null)
        {
            return Unavailable();
        }

        InstallationIdentity identity;
        PersistedLicenseState? state;
        CommercialRequestIntent? pending;
        try
        {
            identity = Identity();
            state = _store.Load();
            pending = _store.ReadIntent();
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            // The periodic renewal must not fail the program when secure storage refuses a read.
            NoteKeychainReadFailure(exception);
            // A storage failure on the periodic path returns the local status without raising the
            // observed time.
            return GetStatusWithoutObservingTime();
        }

        var license = GetStatusWithoutObservingTime().License;
        if (state is null || license is null)
        {
            // Without a stored state or a license in the status, nothing is sent and the local
            // status is returned.
            return GetStatus();
        }

        var request = new ValidateLicenseRequest(license.LicenseId, identity.InstallationId, state.InstallationToken,
            _version, DeviceName, pending?.Operation == "renew" ? pending.RequestId : NewRequestId());
        return await SendAsync(identity, "renew", explicitChange, () => _client.ValidateAsync(request)).ConfigureAwait(false);
    }

    internal async Task<LicenseValidationResult> DeactivateOnlineAsync()
    {
        if (_client is null)
        {
            return Unavailable();
        }

        // Unlike ValidateOnlineAsync, storage read failures here are not caught and reach the
        // caller.
        var identity = Identity();
        var state = _store.Load();
        var license = GetStatusWithoutObservingTime().License;
        if (state is null || license is null)
        {
            return GetStatus();
        }

        var pending = _store.ReadIntent();
        var request = new DeactivateLicenseRequest(license.LicenseId, identity.InstallationId, state.InstallationToken,
            pending?.Operation == "deactivate" ? pending.RequestId : NewRequestId());
        return await SendAsync(identity, "deactivate", explicitChange: true, () => _client.DeactivateAsync(request)).ConfigureAwait(false);
    }

    /// <summary>Sends the journalled request again, unchanged, so the service answers the original operation.</summary>
    internal async Task<LicenseValidationResult> RetryOriginalCommercialOperationAsync()
    {
        if (_client is null)
        {
            return Unavailable();
        }

        var intent = _store.ReadIntent();
        if (intent is null)
        {
            return GetStatus();
        }

        // The journalled body is the signed request; its decoded payload holds the original
        // request under "request", which is deserialized back to its type.
        var original = SignedPayload(intent.Body).GetProperty("request");
        Func<Task<LicenseServiceResponse>> send = intent.Operation switch
        {
            "activate" => () => _client.ActivateAsync(original.Deserialize<ActivateLicenseRequest>()!),
            "renew" => () => _client.ValidateAsync(original.Deserialize<ValidateLicenseRequest>()!),
            "deactivate" => () => _client.DeactivateAsync(original.Deserialize<DeactivateLicenseRequest>()!),
            _ => throw new InvalidDataException("The journalled licensing request is not recognized.")
        };
        // Only a renewal is resent as non-explicit, so its answer is applied only while its token
        // is still current.
        return await SendAsync(Identity(), intent.Operation, intent.Operation != "renew", send).ConfigureAwait(false);
    }

    /// <summary>Writes the offline request for <paramref name="operation"/>; while one is unresolved, the same request again.</summary>
    internal async Task<byte[]?> ExportCommercialOfflineAsync(string operation)
    {
        if (_trust is null)
        {
            return null;
        }

        return await Task.Run(() =>
        {
            // Runs under the state lock on a worker thread.
            using (_synchronization.EnterState(_authorization.Gate))
            {
                // An existing context is exported unchanged, so repeated exports give the same
                // request until a response is imported.
                var context = _store.ReadOffline();
                if (context is null)
                {
                    var identity = Identity();
                    context = _trust.CreateOfflineRequest(operation, identity.InstallationId, _version, DeviceName,
                        _store.Load(), _store.ReadIntent());
                    // The new context is stored before its bytes are returned.
                    _store.WriteOffline(context);
                }

                return Encoding.UTF8.GetBytes(context.RequestUtf8);
            }
        }).ConfigureAwait(false);
    }

    internal async Task<LicenseValidationResult> ImportCommercialOfflineAsync(byte[] response)
    {
        if (_trust is null)
        {
            return Unavailable();
        }

        return await Task.Run(() =>
        {
            var identity = Identity();
            using (_synchronization.EnterState(_authorization.Gate))
            {
                var operation = _authorization.Begin(identity.InstallationId, Channel);
                var context = _store.ReadOffline()
                    ?? throw new InvalidOperationException("No offline request is waiting for a response. Export a request first.");
                var now = DateTimeOffset.UtcNow;
                var result = _trust.ImportOfflineResponse(response, context, identity.InstallationId, now);
                var previous = _store.Load();
                if (result.Outcome == "deactivated")
                {
                    _store.Delete();
                }
                else
                {
                    // HighestObservedTime never moves back. Example: a stored 12:00 with a clock
                    // at 11:58 keeps 12:00.
                    var state = new PersistedLicenseState(result.Authorization, result.InstallationToken, result.ProcessedAt, now,
                        previous is not null && previous.HighestObservedTime > now ? previous.HighestObservedTime : now,
                        CompletedCommercialRequestId: result.OriginalOnlineRequestId ?? previous?.CompletedCommercialRequestId,
                        CompletedCommercialOfflineRequestId: result.RequestId);
                    var validated = Validate(state, identity, now);
                    if (!validated.IsValid)
                    {
                        // The throw leaves the stored state and the offline context unchanged, so
                        // the same response or a new one can be tried again.
                        throw new LicensingException("The offline authorization cannot be used by this installation. " + validated.Message);
                    }

                    _store.Save(state);
                }

                // The online journal is cleared only when the offline request was made for that
                // same journalled request.
                if (context.OriginalOnline is { } original && _store.ReadIntent()?.RequestId == original.RequestId)
                {
                    _store.WriteIntent(null);
                }

                _store.WriteOffline(null);
                _authorization.CommitExplicitChange(identity.InstallationId, Channel, operation);
            }

            // Called after the lock is released; GetStatus takes it again itself.
            return GetStatus();
        }).ConfigureAwait(false);
    }

    internal async Task<KeychainRetryResult> RetryKeychainAccessAsync()
    {
        if (!CanRetryKeychainAccess)
        {
            return KeychainRetryResult.Unavailable;
        }

        try
        {
            // A false result or a storage exception both report Unavailable.
            if (!await _store.RetryKeychainReadsAsync().ConfigureAwait(false))
            {
                return KeychainRetryResult.Unavailable;
            }
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            return KeychainRetryResult.Unavailable;
        }

        // The retry let each item be read once; an ordinary read shows whether access lasts.
        try
        {
            // Any of the three reads failing gives TemporaryAccess.
            _store.Load();
            _store.ReadIntent();
            _store.ReadOffline();
            return KeychainRetryResult.Restored;
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            return KeychainRetryResult.TemporaryAccess;
        }
    }

    public void Dispose()
    {
        // Disposing twice does nothing. After disposal, Status throws ObjectDisposedException.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _validator?.Dispose();
        _transport?.Dispose();
    }

    private static string DeviceName => Environment.MachineName;

    /// <summary>
    /// The N format gives 32 hex digits without hyphens.
    /// </summary>
    private static string NewRequestId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// InvalidOperationException counts too, so one thrown anywhere inside a guarded block is
    /// treated as a storage failure.
    /// </summary>
    private static bool IsStorageFailure(Exception exception)
        => exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException
            or InvalidOperationException;

    private LicenseValidationResult Unavailable() => LicenseValidationResult.Invalid(LicenseFailure.Missing,
        "Activation is not available in this build: its commercial licensing trust material is missing or invalid. " + _trustFailure);

    /// <summary>
    /// The first call may create and persist the identity, so it can throw storage exceptions.
    /// </summary>
    private InstallationIdentity Identity() => _identity ??= _store.GetOrCreateIdentity();

    private LicenseValidationResult Status(bool observeTime)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_trust is null)
        {
            return Unavailable();
        }

        try
        {
            var identity = Identity();
            using (_synchronization.EnterState(_authorization.Gate))
            {
                var state = _store.Load();
                var now = DateTimeOffset.UtcNow;
                // Time is saved only when it moves forward, so a clock set back never lowers the
                // stored high mark.
                if (observeTime && state is not null && now > state.HighestObservedTime)
                {
                    state = state with { HighestObservedTime = now };
                    _store.Save(state);
                }

                var result = Validate(state, identity, now);
                Publish(result, identity);
                return result;
            }
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            NoteKeychainReadFailure(exception);
            return LicenseValidationResult.Invalid(LicenseFailure.Missing,
                "The licensing record could not be read from secure storage. " + exception.Message);
        }
    }

    /// <summary>
    /// Only reached with trust loaded, which is what the null-forgiving accesses rely on.
    /// </summary>
    private LicenseValidationResult Validate(PersistedLicenseState? state, InstallationIdentity identity, DateTimeOffset now)
    {
        var context = new LicenseValidationContext(Product, Edition, Channel, identity.InstallationId, _version, now,
            ClockRollbackTolerance, LicensingEndpointPolicy.CommercialEnvironment);
        var result = _validator!.Validate(state, context);
        if (result.Failure == LicenseFailure.InvalidSignature)
        {
            // Authorizations transferred offline carry the offline key's signature.
            var offline = _trust!.ValidateOfflineGrant(state, context);
            // The offline result replaces the signature failure unless it fails the signature
            // check too. An offline failure of another kind therefore wins.
            if (offline.Failure != LicenseFailure.InvalidSignature)
            {
                result = offline;
            }
        }

        // Any stored license is withheld while a deactivation is journalled or pending offline.
        // The license stays attached to the invalid result.
        if (result.License is not null && DeactivationStarted())
        {
            return LicenseValidationResult.Invalid(LicenseFailure.TerminatedInSoftware,
                "Deactivation of this installation has started, so its authorization is no longer used here. Retry or complete the deactivation, or activate again.",
                result.License);
        }

        return result;
    }

    private bool DeactivationStarted()
        => _store.ReadIntent()?.Operation == "deactivate"
           || (_store.ReadOffline() is { } offline
               && SignedPayload(offline.RequestUtf8).GetProperty("operation").GetString() == "deactivate");

    private static JsonElement SignedPayload(string body)
    {
        var signed = JsonSerializer.Deserialize<SignedCommercialRequest>(body)
            ?? throw new JsonException("The signed licensing request is empty.");
        using var payload = JsonDocument.Parse(Convert.FromBase64String(signed.PayloadBase64));
        // Clone lets the element outlive the JsonDocument that the using statement disposes.
        return payload.RootElement.Clone();
    }

    private void Publish(LicenseValidationResult result, InstallationIdentity identity)
    {
        lock (_authorization.Gate)
        {
            if (result.IsValid)
            {
                _authorization.ObserveValidAuthorization(DesktopAuthorizationKey.From(result.License), _version, result.OfflineGraceEnds);
            }
            else
            {
                _authorization.ObserveNoValidAuthorization(Product, Edition, Channel, identity.InstallationId, _version);
            }
        }
    }

    private async Task<LicenseValidationResult> SendAsync(
        InstallationIdentity identity,
        string operationName,
        bool explicitChange,
        Func<Task<LicenseServiceResponse>> send)
    {
        DesktopAuthorizationOperation operation;
        lock (_authorization.Gate)
        {
            operation = _authorization.Begin(identity.InstallationId, Channel);
        }

        // The second delegate builds a not-Ok "busy" response, whose message tells the user
        // another operation for this installation is running.
        var response = await _synchronization.RunRequestAsync(identity.InstallationId, send,
            () => new LicenseServiceResponse(false, DateTimeOffset.UtcNow, null, null, "busy",
                "Another licensing operation for this installation is still running. Try again.")).ConfigureAwait(false);
        return Apply(response, identity, operationName, operation, explicitChange);
    }

    private LicenseValidationResult Apply(
        LicenseServiceResponse response,
        InstallationIdentity identity,
        string operationName,
        DesktopAuthorizationOperation operation,
        bool explicitChange)
    {
        using (_synchronization.EnterState(_authorization.Gate))
        {
            var now = DateTimeOffset.UtcNow;
            var previous = _store.Load();
            // The status before the answer, returned unchanged when the answer is stale or
            // unusable.
            var before = Validate(previous, identity, now);
            // Explicit changes use CanApplyActivation; renewals apply only while their token is
            // still current.
            var applies = explicitChange
                ? _authorization.CanApplyActivation(identity.InstallationId, Channel, operation)
                : _authorization.IsCurrent(identity.InstallationId, Channel, operation);
            if (!applies)
            {
                // An explicit activation or deactivation was committed while this request ran; its answer is stale.
                if (response.CommercialRequestId is { } staleId && _store.ReadIntent()?.RequestId == staleId)
                {
                    _store.WriteIntent(null);
                }

                return before;
            }

            // A failed answer keeps the journal, so the request can be resent under its id.
            if (!response.Ok)
            {
                var key = before.License is null ? null : DesktopAuthorizationKey.From(before.License);
                // With a stored state, a revoked or unknown installation ends a deactivation as
                // completed. Otherwise the state is marked revocation-pending.
                if (response.Code is "revoked_or_missing" or "invalid_installation" && previous is not null)
                {
                    if (operationName == "deactivate")
                    {
                        return Deactivated(identity, operation, explicitChange);
                    }

                    _store.Save(previous with { RevocationPending = true });
                    if (key is not null) _authorization.Deny(key, null);
                }
                else if (response.Code == "version_not_allowed" && previous is not null)
                {
                    // This version is added to the stored denied list; other error codes leave the
                    // state untouched.
                    _store.Save(previous with { DeniedApplicationVersions = [.. previous.DeniedApplicationVersions ?? [], _version] });
                    if (key is not null) _authorization.Deny(key, _version);
                }

                var status = Validate(_store.Load(), identity, now);
                Publish(status, identity);
                return status with { Message = $"The licensing service did not complete the request: {response.Message ?? response.Code}\n{status.Message}" };
            }

            if (operationName == "deactivate")
            {
                return Deactivated(identity, operation, explicitChange);
            }

            // Keeps the previous offline request id and the high time mark. The observed time
            // follows the same no-going-back rule as the offline import.
            var state = new PersistedLicenseState(response.License!, response.InstallationToken!, response.ServerTime, now,
                previous is not null && previous.HighestObservedTime > now ? previous.HighestObservedTime : now,
                CompletedCommercialRequestId: response.CommercialRequestId,
                CompletedCommercialOfflineRequestId: previous?.CompletedCommercialOfflineRequestId)
            {
                AcceptedWithOnlineIssuanceSkew = response.AcceptedWithOnlineIssuanceSkew
            };
            var result = Validate(state, identity, now);
            if (!result.IsValid)
            {
                // An unusable authorization is not saved, but its journal entry is cleared.
                _store.WriteIntent(null);
                return before with { Message = "The licensing service returned an authorization this installation cannot use. " + result.Message };
            }

            _store.Save(state);
            _store.WriteIntent(null);
            if (explicitChange)
            {
                _authorization.CommitExplicitChange(identity.InstallationId, Channel, operation);
            }

            _authorization.Recover(DesktopAuthorizationKey.From(result.License), _version);
            Publish(result, identity);
            // Only this path sets OnlineValidationSucceeded.
            return result with { OnlineValidationSucceeded = true };
        }
    }

    private LicenseValidationResult Deactivated(InstallationIdentity identity, DesktopAuthorizationOperation operation, bool explicitChange)
    {
        // Removes the stored license and the journal; only an explicit change commits the
        // operation.
        _store.Delete();
        _store.WriteIntent(null);
        if (explicitChange)
        {
            _authorization.CommitExplicitChange(identity.InstallationId, Channel, operation);
        }

        var result = LicenseValidationResult.Invalid(LicenseFailure.Missing,
            "This installation was deactivated. The purchase can now be activated on another device.");
        Publish(result, identity);
        return result;
    }
}

/// <summary>
/// The Windows state store keeps DPAPI-protected files and has no Keychain whose reads could be retried; the macOS
/// store declares these members itself, and its own members take precedence.
/// </summary>
internal static class DesktopLicenseStateStoreKeychain
{
    extension(DesktopLicenseStateStore store)
    {
        internal bool SupportsKeychainRetry => false;

        // Returning false makes RetryKeychainAccessAsync report Unavailable for this store.
        internal Task<bool> RetryKeychainReadsAsync() => Task.FromResult(false);
    }
}

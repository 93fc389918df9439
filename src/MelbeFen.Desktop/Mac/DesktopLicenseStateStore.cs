/*
 * Stores commercial licensing data as JSON in a secret store, which is the Mac keychain unless
 * another store is passed in. The data is the license state, a pending request intent, an offline
 * transfer context and an installation identity, each under its own key. Async store calls are
 * waited on synchronously, so the licensing interfaces stay synchronous. GetOrCreateIdentity reads
 * the stored identity or builds a new one and writes a new one back, recording in
 * IdentityPersistenceAvailable whether that write worked. Outside production, a missing
 * installation id can be taken from a verified license in the saved state.
 */
using MelbeFen.Licensing;
using MelbeFen.Platform.Mac;
using System.Text.Json;
using System.Security.Cryptography;
using MelbeFen.Platform;

namespace MelbeFen.Desktop;

internal sealed class DesktopLicenseStateStore : IDesktopLicenseStateStore, ICommercialRequestStore, ICommercialOfflineStore
{
    /// <summary>
    /// The request-intent and offline-transfer keys are built by adding a suffix to this one, so
    /// renaming it leaves all three stored entries behind.
    /// </summary>
    private const string StateKey = "licensing-commercial-production-state-v1";
    private const string IdentityKey = "licensing-commercial-production-installation-v1";
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading; every read and write shares
    /// these options so stored blobs round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ISecretStore _secrets;

    public DesktopLicenseStateStore() : this(new MacCommercialKeychain()) { }

    /// <summary>
    /// Only GetOrCreateIdentity changes this, setting it false when writing a newly created
    /// identity fails.
    /// </summary>
    public bool IdentityPersistenceAvailable { get; private set; } = true;

    internal DesktopLicenseStateStore(ISecretStore secrets) => _secrets = secrets;

    internal bool SupportsKeychainRetry => _secrets is MacCommercialKeychain;

    internal async Task<bool> RetryKeychainReadsAsync()
    {
        if (_secrets is not MacCommercialKeychain keychain) throw new InvalidOperationException();
        // Retries the four keys in this order and stops at the first one that fails; the list must
        // match the keys the other methods use.
        foreach (string key in new[] { IdentityKey, StateKey, StateKey + "-request-intent", StateKey + "-offline-transfer" }) if (!await keychain.RetryExistingReadAsync(key).ConfigureAwait(false)) return false;
        return true;
    }

    public CommercialOfflineContext? ReadOffline()
    {
        byte[]? bytes = _secrets.ReadAsync(StateKey + "-offline-transfer").GetAwaiter().GetResult();
        // A stored JSON null becomes an exception, so a null result means only that no entry
        // exists.
        return bytes is null ? null : JsonSerializer.Deserialize<CommercialOfflineContext>(bytes, JsonOptions) ?? throw new JsonException("Commercial offline context is empty.");
    }

    public void WriteOffline(CommercialOfflineContext? context)
    {
        // A null context deletes the entry rather than storing a JSON null.
        if (context is null) { _secrets.DeleteAsync(StateKey + "-offline-transfer").GetAwaiter().GetResult(); return; }
        _secrets.WriteAsync(StateKey + "-offline-transfer", JsonSerializer.SerializeToUtf8Bytes(context, JsonOptions)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reads and parses the full state on each access, so it can throw whatever Load throws.
    /// </summary>
    public string? LastCommittedRequestId => Load()?.CompletedCommercialRequestId;

    public CommercialRequestIntent? ReadIntent()
    {
        byte[]? bytes = _secrets.ReadAsync(StateKey + "-request-intent").GetAwaiter().GetResult();
        return bytes is null ? null : JsonSerializer.Deserialize<CommercialRequestIntent>(bytes, JsonOptions) ?? throw new JsonException("Commercial request intent is empty.");
    }

    public void WriteIntent(CommercialRequestIntent? intent)
    {
        if (intent is null) { _secrets.DeleteAsync(StateKey + "-request-intent").GetAwaiter().GetResult(); return; }
        _secrets.WriteAsync(StateKey + "-request-intent", JsonSerializer.SerializeToUtf8Bytes(intent, JsonOptions)).GetAwaiter().GetResult();
    }

    public PersistedLicenseState? Load()
    {
        try
        {
            byte[]? bytes = _secrets.ReadAsync(StateKey).GetAwaiter().GetResult();
            var state = bytes is null ? null : JsonSerializer.Deserialize<PersistedLicenseState>(bytes, JsonOptions);
            // In commercial paid mode an entry that parses to null is an error; otherwise it is
            // returned as null, like a missing entry.
            if (LicensingEndpointPolicy.CommercialPaid && bytes is not null && state is null) throw new JsonException("Commercial licensing state is invalid.");
            return state;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidOperationException)
        {
            throw;
        }
    }
    public void Save(PersistedLicenseState state) => _secrets.WriteAsync(StateKey, JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions)).GetAwaiter().GetResult();
    public void Delete() => _secrets.DeleteAsync(StateKey).GetAwaiter().GetResult();

    public InstallationIdentity GetOrCreateIdentity()
    {
        PersistedInstallationIdentity? persisted = null;
        try
        {
            byte[]? bytes = _secrets.ReadAsync(IdentityKey).GetAwaiter().GetResult();
            if (bytes is not null)
            {
                persisted = JsonSerializer.Deserialize<PersistedInstallationIdentity>(bytes, JsonOptions);
                // An entry without a GUID or with an installation id the policy rejects counts as
                // corrupt and is not silently replaced.
                if (LicensingEndpointPolicy.CommercialPaid && (persisted is null || string.IsNullOrWhiteSpace(persisted.InstallationGuid) || !LicensingEndpointPolicy.IsValidCommercialInstallationId(persisted.InstallationId))) throw new JsonException("Commercial installation identity is invalid.");
            }
        }
        catch (JsonException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException)
        {
            throw;
        }
        // A new GUID in "D" form, hyphenated and 36 characters long, is only made when nothing was
        // stored.
        string installationGuid = persisted?.InstallationGuid ?? Guid.NewGuid().ToString("D");
        // In production a missing id stays null and is left to the factory; elsewhere it may come
        // from the saved license, and that path calls Load, which can throw.
        string? installationId = persisted?.InstallationId ?? (LicensingEndpointPolicy.CommercialEnvironment == "production" ? null : StoredLicenseInstallationId());
        InstallationIdentity identity = InstallationIdentityFactory.RestoreOrCreate(installationGuid, installationId, [Environment.MachineName]);
        // Only a newly built identity is written; one that was read back is returned without
        // rewriting it.
        if (persisted is null)
        {
            try
            {
                _secrets.WriteAsync(IdentityKey, JsonSerializer.SerializeToUtf8Bytes(new PersistedInstallationIdentity(identity.InstallationGuid, identity.InstallationId), JsonOptions)).GetAwaiter().GetResult();
                IdentityPersistenceAvailable = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException)
            {
                // A failed write is not fatal: the identity is still returned, but the flag lets
                // callers see it may not survive a restart.
                IdentityPersistenceAvailable = false;
            }
        }
        return identity;
    }

    private string? StoredLicenseInstallationId()
    {
        var state = Load();
        string publicKey = Path.Combine(AppContext.BaseDirectory, "licensing-commercial-production-unused.pem");
        // With no saved license or no key file, there is no id to recover.
        if (state?.License is null || !File.Exists(publicKey)) return null;
        try
        {
            using var verifier = ECDsa.Create();
            verifier.ImportFromPem(File.ReadAllText(publicKey).AsSpan());
            // Only a license whose signature checks out against the key supplies the id; a failed
            // check gives null.
            return LicenseEnvelopeCodec.TryDecodeAndVerify(state.License, verifier, out LicensePayload? payload, out _) ? payload?.InstallationId : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }

}

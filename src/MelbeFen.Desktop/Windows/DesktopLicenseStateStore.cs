/*
 * Keeps licensing state, the installation identity, a pending request intent and an offline
 * transfer context as separate files in one application-data folder. Each file is JSON with web
 * defaults, encrypted with DPAPI for the current user, and written through a flushed temporary
 * file that then replaces the target. Reading a missing file gives null, and writing null deletes
 * the file. GetOrCreateIdentity reads a stored identity or an older GUID-only format, and rejects
 * invalid ones in paid commercial mode. Otherwise it builds an identity and persists it, recording
 * in IdentityPersistenceAvailable whether that write succeeded.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelbeFen.Licensing;
using MelbeFen.Platform;

namespace MelbeFen.Desktop;

/// <summary>OS-protected storage for commercial licensing continuity and request retries.</summary>
internal sealed class DesktopLicenseStateStore : IDesktopLicenseStateStore, ICommercialRequestStore,
    ICommercialOfflineStore
{
    /// <summary>
    /// Extra input to every Protect and Unprotect call; the exact same bytes are needed to decrypt,
    /// so changing them makes all existing files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
        "MelbeFen commercial production licensing state v1");

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, and the same options are used
    /// for writing and reading so files round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _directory;

    public DesktopLicenseStateStore() : this(new DesktopPlatformPaths())
    {
    }

    internal DesktopLicenseStateStore(IPlatformPaths paths)
    {
        _directory = Path.Combine(paths.ApplicationDataDirectory,
            "licensing-commercial-production");
    }

    private string StatePath => Path.Combine(_directory, "license.dat");

    private string IdentityPath => Path.Combine(_directory, "installation.dat");

    private string RequestPath => Path.Combine(_directory, "request-intent.dat");

    private string OfflinePath => Path.Combine(_directory, "offline-transfer.dat");

    /// <summary>
    /// Starts true and changes only in GetOrCreateIdentity, only when a newly built identity had to
    /// be written.
    /// </summary>
    public bool IdentityPersistenceAvailable { get; private set; } = true;

    public CommercialOfflineContext? ReadOffline()
    {
        return File.Exists(OfflinePath)
            ? Deserialize<CommercialOfflineContext>(File.ReadAllBytes(OfflinePath))
            : null;
    }

    public void WriteOffline(CommercialOfflineContext? context)
    {
        if (context == null)
        {
            if (File.Exists(OfflinePath))
            {
                File.Delete(OfflinePath);
            }

            return;
        }

        WriteProtected(OfflinePath, JsonSerializer.SerializeToUtf8Bytes(context, JsonOptions));
    }

    /// <summary>
    /// Decrypts and parses the whole license file on every read; a missing file gives null, while
    /// decryption or parse errors reach the caller.
    /// </summary>
    public string? LastCommittedRequestId => Load()?.CompletedCommercialRequestId;

    public CommercialRequestIntent? ReadIntent()
    {
        return File.Exists(RequestPath)
            ? Deserialize<CommercialRequestIntent>(File.ReadAllBytes(RequestPath))
            : null;
    }

    public void WriteIntent(CommercialRequestIntent? intent)
    {
        if (intent == null)
        {
            if (File.Exists(RequestPath))
            {
                File.Delete(RequestPath);
            }

            return;
        }

        WriteProtected(RequestPath, JsonSerializer.SerializeToUtf8Bytes(intent, JsonOptions));
    }

    /// <summary>
    /// A missing file gives null, but unreadable, undecryptable or malformed content surfaces as an
    /// exception, not as null.
    /// </summary>
    public PersistedLicenseState? Load()
    {
        try
        {
            return File.Exists(StatePath)
                ? Deserialize<PersistedLicenseState>(File.ReadAllBytes(StatePath))
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                CryptographicException or JsonException)
        {
            throw;
        }
    }

    public void Save(PersistedLicenseState state)
    {
        WriteProtected(StatePath, JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions));
    }

    public void Delete()
    {
        if (File.Exists(StatePath))
        {
            File.Delete(StatePath);
        }
    }

    /// <summary>Returns a retry-stable request GUID and protected MID.</summary>
    public InstallationIdentity GetOrCreateIdentity()
    {
        // Set from the current structured format; legacyGuid is used instead when the file holds
        // only a JSON string.
        PersistedInstallationIdentity? stored = null;
        string? legacyGuid = null;
        try
        {
            Directory.CreateDirectory(_directory);
            if (File.Exists(IdentityPath))
            {
                byte[] protectedValue = File.ReadAllBytes(IdentityPath);
                byte[] bytes = ProtectedData.Unprotect(
                    protectedValue, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    stored = JsonSerializer.Deserialize<PersistedInstallationIdentity>(bytes, JsonOptions);
                }
                catch (JsonException)
                {
                    // If this second parse also fails, its JsonException propagates to the caller.
                    legacyGuid = JsonSerializer.Deserialize<string>(bytes, JsonOptions);
                }

                // In paid commercial mode a GUID-only file, a blank GUID or an invalid
                // installation ID is an error rather than being silently regenerated.
                if (LicensingEndpointPolicy.CommercialPaid &&
                    (stored == null || string.IsNullOrWhiteSpace(stored.InstallationGuid) ||
                        !LicensingEndpointPolicy.IsValidCommercialInstallationId(
                            stored.InstallationId)))
                {
                    throw new JsonException("Commercial installation identity is invalid.");
                }
            }
        }
        catch (JsonException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or CryptographicException)
        {
            throw;
        }

        // Priority is stored GUID, then legacy GUID, then a new GUID in hyphenated "D" form; with
        // no file at all, a fresh GUID is used.
        string guid = stored?.InstallationGuid ?? legacyGuid ?? Guid.NewGuid().ToString("D");
        // In production a missing stored ID stays null; in other environments it may be recovered
        // from a verified saved license.
        string? existingMid = stored?.InstallationId ??
            (LicensingEndpointPolicy.CommercialEnvironment == "production"
                ? null
                : StoredLicenseInstallationId());
        // The machine name is the only extra value passed alongside the GUID and any existing ID.
        var identity = InstallationIdentityFactory.RestoreOrCreate(
            guid, existingMid, new[] { Environment.MachineName });

        // Writes only when no structured identity was read, so a missing file or a GUID-only file
        // is saved in the current format, while a structured file is left as is.
        if (stored == null)
        {
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(
                    new PersistedInstallationIdentity(identity.InstallationGuid,
                        identity.InstallationId), JsonOptions);
                WriteProtected(IdentityPath, bytes);
                IdentityPersistenceAvailable = true;
            }
            catch (Exception exception) when (exception is IOException or
                    UnauthorizedAccessException or CryptographicException)
            {
                // The identity is still returned; because nothing was saved, a later call with no
                // file will build a new GUID.
                IdentityPersistenceAvailable = false;
            }
        }

        return identity;
    }

    /// <summary>
    /// Load runs outside the try, so its errors reach the caller. A verification key PEM must sit
    /// beside the application, and the ID is taken only from a license whose signature verifies.
    /// </summary>
    private string? StoredLicenseInstallationId()
    {
        var state = Load();
        string keyPath = Path.Combine(AppContext.BaseDirectory,
            "licensing-commercial-production-unused.pem");
        if (state?.License == null || !File.Exists(keyPath))
        {
            return null;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(keyPath));
            return LicenseEnvelopeCodec.TryDecodeAndVerify(state.License, key, out var payload,
                out _)
                    ? payload?.InstallationId
                    : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unprotects, then parses; content that parses to null throws, so an existing file never
    /// yields null.
    /// </summary>
    private static T Deserialize<T>(byte[] protectedValue)
    {
        var bytes = ProtectedData.Unprotect(protectedValue, Entropy, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<T>(bytes, JsonOptions) ??
               throw new JsonException("Protected licensing state was empty.");
    }

    /// <summary>
    /// Encrypts to destination plus ".tmp" (for example license.dat.tmp), flushes it, then moves it
    /// over the destination so a reader sees either the old file or the complete new one.
    /// </summary>
    private static void WriteProtected(string destination, byte[] value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temporary = destination + ".tmp";
        try
        {
            File.WriteAllBytes(
                temporary, ProtectedData.Protect(value, Entropy, DataProtectionScope.CurrentUser));
            // Reopens the finished temporary file only to ask the operating system to flush it to
            // disk before the move.
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Write,
                FileShare.None))
            {
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; this removes a leftover
            // only when encryption, writing or the move failed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}

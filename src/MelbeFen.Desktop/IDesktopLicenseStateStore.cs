using MelbeFen.Licensing;

namespace MelbeFen.Desktop;

/// <summary>
/// Protected storage of the commercial license state, the installation identity, the journalled online request and
/// the offline transfer. Windows keeps it in DPAPI files, macOS in the Keychain (the two DesktopLicenseStateStore variants).
/// </summary>
internal interface IDesktopLicenseStateStore : ICommercialRequestStore, ICommercialOfflineStore
{
    bool IdentityPersistenceAvailable { get; }

    /// <summary>
    /// Nullable, so callers must handle a store that yields no state.
    /// </summary>
    PersistedLicenseState? Load();

    void Save(PersistedLicenseState state);

    void Delete();

    InstallationIdentity GetOrCreateIdentity();
}

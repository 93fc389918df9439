/*
 * Gives each installation a stable identifier. A persisted one is reused after trimming and
 * lowercasing; otherwise one is derived by hashing the installation GUID with the machine
 * components.
 */
namespace MelbeFen.Licensing;

using System.Security.Cryptography;
using System.Text;

public sealed record InstallationIdentity(string InstallationGuid, string InstallationId);

public sealed record PersistedInstallationIdentity(string InstallationGuid, string InstallationId);

public static class InstallationIdentityFactory {
    public static InstallationIdentity RestoreOrCreate(string installationGuid, string? persistedInstallationId, IEnumerable<string> machineComponents) {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationGuid);
        if (!string.IsNullOrWhiteSpace(persistedInstallationId))
            return new InstallationIdentity(installationGuid, persistedInstallationId.Trim().ToLowerInvariant());
        return Create(installationGuid, machineComponents);
    }

    public static InstallationIdentity Create(string installationGuid, IEnumerable<string> machineComponents) {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationGuid);
        ArgumentNullException.ThrowIfNull(machineComponents);
        // Blank components are dropped and the rest are trimmed and sorted ordinally, so input
        // order and padding do not change the result.
        var components = machineComponents
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .Order(StringComparer.Ordinal)
            .ToArray();
        // The GUID always comes first. For GUID g and components " b", "a", "", the hashed text is
        // g, a and b joined by newlines, giving a 64-character lowercase hex id.
        var material = string.Join("\n", new[] { installationGuid }.Concat(components));
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return new InstallationIdentity(installationGuid, Convert.ToHexString(digest).ToLowerInvariant());
    }
}

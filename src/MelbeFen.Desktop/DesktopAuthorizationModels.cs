/*
 * Two value types: an authorization key built from a license payload's identifying fields, and a
 * pair of long values for an operation.
 */
using MelbeFen.Licensing;

namespace MelbeFen.Desktop;

internal sealed record DesktopAuthorizationKey(
    string Product,
    string Edition,
    string Channel,
    string InstallationId,
    string LicenseId,
    string AuthorizationScope)
{
    /// <summary>
    /// Copies six payload fields unchanged; record equality makes keys from matching payloads
    /// equal.
    /// </summary>
    public static DesktopAuthorizationKey From(LicensePayload license) => new(
        license.Product,
        license.Edition,
        license.Channel,
        license.InstallationId,
        license.LicenseId,
        license.AuthorizationScope);
}

internal readonly record struct DesktopAuthorizationOperation(
    long Generation,
    long Started);

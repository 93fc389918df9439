/*
 * Passes diagnostic directory creation, file opening and path checks straight to
 * PrivateOwnedStorage, with the same arguments and defaults.
 */
using MelbeFen.Core;
using System.IO;

namespace MelbeFen.Platform;

internal static class PrivateDiagnosticStorage
{
    internal static void EnsureDirectory(string path) => PrivateOwnedStorage.EnsureDirectory(path);

    internal static FileStream OpenFile(
        string path, FileMode mode, FileShare share = FileShare.None, Action? beforePermissions = null) =>
        PrivateOwnedStorage.OpenFile(path, mode, share, beforePermissions);

    internal static void RequireOrdinaryPath(string path) => PrivateOwnedStorage.RequireOrdinaryPath(path);
}

/*
 * Replaces the extended ACL on a directory (by path) or on an open file (by descriptor) with an
 * empty one built by acl_init(0), through libSystem. Failure raises IOException.
 */
using System.Runtime.InteropServices;

namespace MelbeFen.Core;

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class MacPrivateStorageAcl
{
    private const string SystemLibrary = "/usr/lib/libSystem.B.dylib";
    private const int ExtendedAcl = 0x100;

    [DllImport(SystemLibrary, EntryPoint = "acl_init")]
    private static extern nint Initialize(int entries);

    [DllImport(SystemLibrary, EntryPoint = "acl_set_file", CharSet = CharSet.Ansi)]
    private static extern int SetFile(string path, int type, nint acl);

    [DllImport(SystemLibrary, EntryPoint = "acl_set_fd_np")]
    private static extern int SetDescriptor(int descriptor, nint acl, int type);

    [DllImport(SystemLibrary, EntryPoint = "acl_free")]
    private static extern int Free(nint acl);

    internal static void ClearDirectory(string path) =>
        WithEmptyAcl(acl => SetFile(path, ExtendedAcl, acl));

    /// <summary>
    /// The descriptor is taken from the stream's handle, so the stream must stay open until the
    /// call returns.
    /// </summary>
    internal static void ClearFile(FileStream file) =>
        WithEmptyAcl(acl => SetDescriptor(file.SafeFileHandle.DangerousGetHandle().ToInt32(), acl, ExtendedAcl));

    /// <summary>
    /// Builds the empty ACL, lets the caller apply it, and treats any nonzero result as failure.
    /// The ACL is freed in finally even when apply throws.
    /// </summary>
    private static void WithEmptyAcl(Func<nint, int> apply)
    {
        nint acl = Initialize(0);
        if (acl == IntPtr.Zero)
            throw new IOException("Private application storage permissions could not be initialized.");
        try
        {
            if (apply(acl) != 0)
                throw new IOException("Private application storage permissions could not be enforced.");
        }
        finally
        {
            Free(acl);
        }
    }
}

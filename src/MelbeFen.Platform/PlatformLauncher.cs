/*
 * Declares a platform operation that opens a Uri and reports success as a bool.
 */
namespace MelbeFen.Platform;

public interface IPlatformLauncher
{
    bool OpenUri(Uri uri);
}

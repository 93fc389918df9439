/*
 * Declares three directory paths the platform supplies: application data, cache and temporary.
 */
namespace MelbeFen.Platform;

public interface IPlatformPaths
{
    string ApplicationDataDirectory { get; }
    string CacheDirectory { get; }
    string TemporaryDirectory { get; }
}

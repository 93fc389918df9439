/*
 * Works out where the separated stems for a source track are stored. On Windows the folder is
 * either beside the source or under a custom root with a name-plus-hash suffix; on other systems
 * TrackStorageIdentity decides. On Windows, the read helpers fall back to the folder beside the
 * source when the main folder lacks a complete stem set.
 */
using MelbeFen.Core;
using System.Security.Cryptography;
using System.Text;

namespace MelbeFen.Pro.Features;

public static class StemStorage
{
    /// <summary>
    /// Only a chosen root at the default stem location gets DeleteOnClose. A blank root or any
    /// other root is Persistent.
    /// </summary>
    public static StemDestinationPolicy DestinationPolicy(string? selectedRoot) =>
        string.IsNullOrWhiteSpace(selectedRoot) ||
        !FileSystemPathComparer.SameLocation(selectedRoot, PreferenceDefaults.StemStoragePath)
            ? StemDestinationPolicy.Persistent
            : StemDestinationPolicy.DeleteOnClose;

    /// <summary>
    /// A folder next to the source, named after the source file without its extension. For example,
    /// /music/song.mp3 maps to /music/song.
    /// </summary>
    public static string LegacyDirectory(string sourcePath) =>
        Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(sourcePath))!,
            Path.GetFileNameWithoutExtension(sourcePath));

    public static string DirectoryFor(string sourcePath, string customRoot)
    {
        if (!OperatingSystem.IsWindows())
        {
            return TrackStorageIdentity.DirectoryFor(sourcePath, customRoot);
        }
        return PreviousDirectoryFor(sourcePath, customRoot);
    }

    internal static string PreviousDirectoryFor(string sourcePath, string customRoot)
    {
        if (string.IsNullOrWhiteSpace(customRoot))
        {
            return LegacyDirectory(sourcePath);
        }
        var fullPath = Path.GetFullPath(sourcePath);
        // The first 12 hex characters of a SHA-256 hash of the upper-cased full path, so paths
        // that differ only in letter case share one folder.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant())))[..12];
        var invalid = Path.GetInvalidFileNameChars();
        var fileName = new string(Path.GetFileNameWithoutExtension(sourcePath)
            .Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        return Path.Combine(Path.GetFullPath(customRoot), $"{fileName}-{digest}");
    }

    public static string DirectoryForRead(string sourcePath, string customRoot)
    {
        var current = DirectoryFor(sourcePath, customRoot);
        if (!OperatingSystem.IsWindows())
        {
            // An empty string is returned when TrackStorageIdentity says the folder does not match
            // this source.
            return TrackStorageIdentity.Matches(current, sourcePath) ? current : string.Empty;
        }
        return HasCompleteStemSet(current)
            ? current
            : LegacyDirectory(sourcePath);
    }

    public static string CurrentDirectory(string sourcePath, string customRoot)
    {
        var current = DirectoryFor(sourcePath, customRoot);
        if (!OperatingSystem.IsWindows() || HasCompleteStemSet(current))
        {
            return current;
        }
        var legacy = LegacyDirectory(sourcePath);
        // Unlike DirectoryForRead, this picks the legacy folder only when that folder holds a
        // complete stem set.
        return HasCompleteStemSet(legacy) ? legacy : current;
    }

    public static bool HasCompleteStemSet(string directory) =>
        StemCacheSets.Discover(directory) is not null;
}

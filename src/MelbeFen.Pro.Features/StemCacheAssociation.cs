/*
 * Imports a complete stem set from a chosen folder into a track's cache directory without
 * replacing stems that are already cached there. Import copies the set into a randomly named
 * staging folder under the target, validates each copy through the caller's callback, and then
 * passes it to StemCacheSets.Publish along with a delegate that throws if stem files or a manifest
 * appeared in the target meanwhile. The staging folder is cleaned up whether or not the import
 * succeeds. The two types that follow describe the cancellation and the progress of a stem storage
 * move.
 */
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public static class StemCacheAssociation
{
    public static void Import(
        string sourcePath,
        string? customRoot,
        string selectedDirectory,
        Action<string> validateAudio)
    {
        ArgumentNullException.ThrowIfNull(validateAudio);
        var target = StemStorage.DirectoryFor(sourcePath, customRoot);
        if (StemCacheSets.Discover(target) is not null)
            throw new IOException("This track already has cached stems. Existing stems were retained.");
        var source = StemCacheSets.Discover(selectedDirectory) ?? throw new IOException(
            "Choose a folder containing one complete set of six WAV or FLAC stems.");
        var sourcePayload = source.Paths.Sum(path => new FileInfo(path).Length);
        // Requires the source size plus 128 MiB of headroom; checked makes an overflowing sum
        // throw OverflowException.
        AudioStorage.EnsureAvailable(
            target,
            checked(sourcePayload + 128L * 1024 * 1024),
            "old stem cache import");
        if (!OperatingSystem.IsWindows())
            TrackStorageIdentity.Initialize(target, sourcePath);
        var stagingName = Guid.NewGuid().ToString("N");
        var staging = StemCacheSets.CreateStaging(target, stagingName);
        try
        {
            foreach (var path in source.Paths)
                TrackStorageIdentity.CopyRetainedFile(path, Path.Combine(staging, Path.GetFileName(path)));
            // Validation runs on the staged copies, not on the sources, so the files that get
            // published are the ones that were checked.
            foreach (var path in source.Paths)
                validateAudio(Path.Combine(staging, Path.GetFileName(path)));
            StemCacheSets.Publish(target, stagingName, source.Format, CancellationToken.None, () =>
            {
                if (File.Exists(Path.Combine(target, "stem-set.json")) ||
                    StemCacheSets.Names.Any(name => File.Exists(Path.Combine(target, $"{name}.wav")) ||
                        File.Exists(Path.Combine(target, $"{name}.flac"))))
                    throw new IOException("Cached stems appeared during import. Existing files were retained.");
            }, false);
        }
        finally
        {
            StemJobFiles.CleanupStaging(target, stagingName);
        }
    }
}

public sealed class StemStorageMoveCanceledException(
    int retained,
    OperationCanceledException? inner = null) :
    OperationCanceledException("Stem storage move was canceled. Last published stems were retained.", inner,
        inner?.CancellationToken ?? CancellationToken.None)
{
    /// <summary>
    /// The number of folders left in place when the move stopped.
    /// </summary>
    public int RetainedFolders { get; } = retained;
}

public sealed record StemStorageMoveProgress(
    int Files,
    int TotalFiles,
    long Bytes,
    long TotalBytes)
{
    public int PromotedFolders { get; init; }
}

/*
 * Finds and prepares the folder that holds a track's recording takes. On Windows this is the stem
 * folder itself, and nothing is created or checked. On other systems it is a .recording-v2
 * subfolder bound to its source through TrackStorageIdentity. Reads fall back to older folder
 * layouts, and PrepareForWrite builds the folder under a staged name and then moves it into place.
 */
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public static class RecordingStorage
{
    public const string MasterFileName = "recording-master.wav";
    public const string SynchronizedFileName = "recording-sync.wav";
    public const string MetadataFileName = "recording.json";
    public const string RecoveryFileName = "recording-recovery.wav";

    public static string DirectoryFor(string sourcePath, string customRoot)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Path.Combine(StemStorage.DirectoryFor(sourcePath, customRoot), ".recording-v2");
        }
        return StemStorage.DirectoryFor(sourcePath, customRoot);
    }

    public static string MetadataPath(string sourcePath, string customRoot) =>
        Path.Combine(DirectoryFor(sourcePath, customRoot), MetadataFileName);

    /// <summary>
    /// Outside Windows, if the current folder is missing, this falls back to the first older folder
    /// that holds a recording readable for this source. If there is none, the current path is
    /// returned anyway.
    /// </summary>
    public static string DirectoryForRead(string sourcePath, string customRoot)
    {
        var current = DirectoryFor(sourcePath, customRoot);
        if (OperatingSystem.IsWindows() || Directory.Exists(current))
        {
            return current;
        }
        return LegacyCandidates(sourcePath, customRoot)
            .FirstOrDefault(directory => TrackStorageIdentity.ReadRecording(directory, sourcePath) is not null) ?? current;
    }

    /// <summary>
    /// Gives the folder from the previous naming scheme and the folder beside the source. When the
    /// custom root is blank these are the same path, and Distinct keeps only one.
    /// </summary>
    private static IEnumerable<string> LegacyCandidates(string sourcePath, string customRoot) =>
        new[] { StemStorage.PreviousDirectoryFor(sourcePath, customRoot), StemStorage.LegacyDirectory(sourcePath) }
            .Distinct(StringComparer.Ordinal);

    public static void PreserveClearedState(StemStorageMovePlan plan)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        foreach (var name in plan.FolderNames)
        {
            var sourceFolder = Path.Combine(plan.Source, name);
            var recordingDirectory = Path.Combine(sourceFolder, ".recording-v2");
            PrivateOwnedStorage.RequireOrdinaryPath(recordingDirectory);
            if (!Directory.Exists(recordingDirectory))
            {
                continue;
            }
            var empty = true;
            foreach (var item in new[] { MetadataFileName, MasterFileName, SynchronizedFileName })
            {
                var candidate = Path.Combine(recordingDirectory, item);
                PrivateOwnedStorage.RequireOrdinaryPath(candidate);
                if (File.Exists(candidate) || Directory.Exists(candidate))
                {
                    empty = false;
                }
            }
            // A recording folder that holds none of the metadata, master or synchronized files
            // counts as cleared. It is recreated empty at the destination with legacy recovery
            // turned off, so no older take is brought back. The source comes from the recording
            // folder's binding, or else from the stem folder's, and the move is refused if neither
            // gives one.
            if (empty)
            {
                PrepareForWrite(
                    TrackStorageIdentity.BoundSource(recordingDirectory, true) ??
                    TrackStorageIdentity.BoundSource(sourceFolder, true) ??
                    throw new IOException("The cleared recording's source could not be verified. Existing folders and storage settings were retained."),
                    plan.Destination,
                    false);
            }
        }
    }

    public static string PrepareForWrite(string sourcePath, string customRoot, bool recoverLegacy = true)
    {
        var current = DirectoryFor(sourcePath, customRoot);
        if (OperatingSystem.IsWindows())
        {
            return current;
        }
        TrackStorageIdentity.Initialize(StemStorage.DirectoryFor(sourcePath, customRoot), sourcePath);
        // An existing folder is reused only after its identity matches this source.
        if (Directory.Exists(current))
        {
            TrackStorageIdentity.RequireMatch(current, sourcePath);
            return current;
        }
        var sourceDirectory = current;
        RecordingTakeMetadata? metadata = null;
        // Only a candidate whose recording ReadRecording accepts with requireProvenTransaction set
        // is recovered, and the first such candidate is used.
        foreach (var candidate in recoverLegacy ? LegacyCandidates(sourcePath, customRoot) : Array.Empty<string>())
        {
            metadata = TrackStorageIdentity.ReadRecording(candidate, sourcePath, requireProvenTransaction: true);
            if (metadata is not null)
            {
                sourceDirectory = candidate;
                break;
            }
        }
        // The staged folder sits beside the target with a 32-hex-digit suffix, so the final Move
        // puts a complete folder in place in one step.
        var stagedDirectory = $"{current}.new-{Guid.NewGuid():N}";
        TrackStorageIdentity.Initialize(stagedDirectory, sourcePath);
        try
        {
            if (metadata is not null)
            {
                // Files are copied rather than moved, so the older folder stays intact. The copy
                // is then read back to confirm it still forms a valid recording.
                foreach (var fileName in new[] { MasterFileName, SynchronizedFileName, MetadataFileName })
                {
                    var source = Path.Combine(sourceDirectory, fileName);
                    if (File.Exists(source))
                    {
                        TrackStorageIdentity.CopyRetainedFile(source, Path.Combine(stagedDirectory, fileName));
                    }
                }
                if (TrackStorageIdentity.ReadRecording(stagedDirectory, sourcePath) is null)
                {
                    throw new IOException("The old recording changed during recovery. Original files were retained.");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(current)!);
            try { Directory.Move(stagedDirectory, current); }
            catch (IOException) when (Directory.Exists(current)) { TrackStorageIdentity.RequireMatch(current, sourcePath); }
            return current;
        }
        finally
        {
            // After a successful move the staged folder no longer exists. After any failure, it is
            // deleted together with its contents.
            if (Directory.Exists(stagedDirectory))
            {
                Directory.Delete(stagedDirectory, true);
            }
        }
    }
}

using System.Security.Cryptography;
using System.Text.Json;

namespace MelbeFen.Core;

public enum StemFileFormat { Wav, Flac, Mp3 }

/// <summary>How a finished stem set is published into its output folder.</summary>
public enum StemDestinationPolicy
{
    /// <summary>An existing cached set in the folder is replaced by the new, verified one.</summary>
    OverwriteVerified,
    /// <summary>A folder the user chose: an existing set is never replaced.</summary>
    Persistent,
    /// <summary>The default cache folder: an existing set is never replaced.</summary>
    DeleteOnClose
}

/// <summary>
/// A stem set is six files named after the model's stems in one format. Publication stages the files inside the
/// output folder, moves them in and commits them with <c>stem-set.json</c>, under a process-wide scope and the
/// folder's <c>.stem-publish.lock</c>, so readers never see a mixed or partial set.
/// </summary>
public static class StemCacheSets
{
    const string ManifestName = "stem-set.json";
    const string LockName = ".stem-publish.lock";
    internal const string StagingPrefix = ".stem-staging-";
    // The mixer's lane order (Drums, Bass, Guitar, Piano, Vocal, Other): the session and the window index a set's paths by lane.
    static readonly string[] StemNames = ["drums", "bass", "guitar", "piano", "vocals", "other"];
    /// <summary>
    /// Mp3 is never discoverable, and Extension throws for it, so PathsFor cannot build Mp3 paths.
    /// </summary>
    static readonly StemFileFormat[] DiscoverableFormats = [StemFileFormat.Wav, StemFileFormat.Flac];
    /// <summary>
    /// This admits one publication at a time in this process; the folder lock covers other
    /// processes.
    /// </summary>
    static readonly SemaphoreSlim ProcessPublication = new(1, 1);

    public static IEnumerable<string> Names => StemNames;

    public static string Extension(StemFileFormat format) => format switch
    {
        StemFileFormat.Wav => ".wav",
        StemFileFormat.Flac => ".flac",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Stems are stored as WAV or FLAC.")
    };

    /// <summary>The complete set in the folder, or null. A committed manifest names the format and sizes; a folder without one must hold exactly one complete set.</summary>
    public static StemCacheSet? Discover(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return null;
        try
        {
            var manifestPath = Path.Combine(directory, ManifestName);
            if (File.Exists(manifestPath))
            {
                var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(manifestPath));
                // Only schema 1 with a file list and a WAV or FLAC format is accepted; anything
                // else counts as no set.
                if (manifest is not { SchemaVersion: 1, Files: not null } || !DiscoverableFormats.Contains(manifest.Format)) return null;
                var paths = PathsFor(directory, manifest.Format);
                if (manifest.Files.Length != paths.Length) return null;
                for (var index = 0; index < paths.Length; index++)
                {
                    var file = new FileInfo(paths[index]);
                    // Entries are matched by position in StemNames order: same name, a non-empty
                    // plain file, and the recorded size.
                    if (manifest.Files[index] is not { } entry || entry.Name != file.Name || !IsOrdinary(file) || file.Length != entry.Bytes) return null;
                }
                return new StemCacheSet(manifest.Format, paths);
            }
            // Without a manifest, exactly one format must be complete. If both WAV and FLAC are
            // complete, the result is null.
            var complete = DiscoverableFormats.Where(format => PathsFor(directory, format).All(path => IsOrdinary(new FileInfo(path)))).ToArray();
            return complete.Length == 1 ? new StemCacheSet(complete[0], PathsFor(directory, complete[0])) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Fails early, before any separation work, when the folder cannot take a new set under the policy.</summary>
    public static void ProbePublication(string directory, StemDestinationPolicy policy)
    {
        if (!Enum.IsDefined(policy)) throw new ArgumentOutOfRangeException(nameof(policy));
        // Creating the folder and taking its lock here surfaces permission and busy errors before
        // any separation work.
        Directory.CreateDirectory(directory);
        using var folderLock = OpenFolderLock(directory);
        if (policy != StemDestinationPolicy.OverwriteVerified && HasPublishedFiles(directory))
            throw new IOException("This track already has cached stems. Existing stems were retained.");
    }

    /// <summary>Creates the empty staging folder for a job inside root and returns its path.</summary>
    public static string CreateStaging(string root, string jobId)
    {
        var path = StagingPath(root, jobId);
        Directory.CreateDirectory(root);
        // A reused job id is refused rather than mixed into existing staging.
        if (Directory.Exists(path) || File.Exists(path)) throw new IOException("Stem staging already exists.");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Moves the six staged files of <paramref name="stagingName"/> into <paramref name="target"/> and commits them.
    /// <paramref name="verify"/> runs under the publication lock just before anything in the target changes.
    /// Without <paramref name="overwrite"/> an existing set is retained and publication fails.
    /// </summary>
    public static StemCacheSet Publish(string target, string stagingName, StemFileFormat format, CancellationToken cancellationToken, Action verify, bool overwrite)
    {
        ArgumentNullException.ThrowIfNull(verify);
        var staging = StagingPath(target, stagingName);
        var staged = PathsFor(staging, format);
        // The process scope comes first, then the folder lock. The scope owns the lock stream and
        // closes it when disposed.
        using var scope = AcquireProcessPublicationScope(cancellationToken);
        scope.Own(OpenFolderLock(target));
        var entries = Directory.GetFileSystemEntries(staging);
        // Staging must hold exactly the six stems and nothing else, so a leftover manifest or
        // extra file fails here.
        if (entries.Length != staged.Length || staged.Any(path => !IsOrdinary(new FileInfo(path))))
            throw new IOException("The staged stem set is incomplete.");
        // verify runs only after both locks are held and before the target is touched.
        verify();
        cancellationToken.ThrowIfCancellationRequested();
        if (HasPublishedFiles(target))
        {
            if (!overwrite) throw new IOException("This track already has cached stems. Existing stems were retained.");
            // Uncommit first, so an interrupted replacement leaves no set that mixes old and new files.
            File.Delete(Path.Combine(target, ManifestName));
            // Every discoverable format is removed, so an older set in the other format cannot
            // linger beside the new one.
            foreach (var path in DiscoverableFormats.SelectMany(other => PathsFor(target, other))) File.Delete(path);
        }
        var published = PathsFor(target, format);
        var files = new ManifestFile[published.Length];
        for (var index = 0; index < published.Length; index++)
        {
            // Staging lies inside the target folder, so each move stays within one folder tree.
            File.Move(staged[index], published[index]);
            files[index] = new ManifestFile(Path.GetFileName(published[index]), new FileInfo(published[index]).Length);
        }
        var manifestPath = Path.Combine(target, ManifestName);
        var temporary = Path.Combine(staging, ManifestName);
        // The manifest is written in staging, flushed to disk, and moved in last. The set counts
        // as committed only once all six files are in place. CreateNew fails if a manifest is
        // already in staging.
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, new Manifest(1, format, files));
            stream.Flush(true);
        }
        File.Move(temporary, manifestPath);
        return new StemCacheSet(format, published);
    }

    /// <summary>Copies a finished set from a private staging folder into the output folder, verifies the copies and publishes them under the policy.</summary>
    public static StemCacheSet PublishFromPrivate(string staging, string outputDirectory, StemFileFormat format, StemDestinationPolicy policy, CancellationToken cancellationToken)
    {
        if (!Enum.IsDefined(policy)) throw new ArgumentOutOfRangeException(nameof(policy));
        var sources = PathsFor(staging, format);
        // A fresh id gives each call its own staging folder.
        var jobId = Guid.NewGuid().ToString("N");
        var copies = CreateStaging(outputDirectory, jobId);
        try
        {
            foreach (var source in sources)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var copy = Path.Combine(copies, Path.GetFileName(source));
                File.Copy(source, copy);
                // Hashes are compared so that a source that changed during the copy is caught
                // before publishing.
                if (!SameContent(source, copy)) throw new IOException("A stem file changed while it was published. Existing stems were retained.");
            }
            // The copies were already checked, so verify does nothing here. Overwriting is allowed
            // only under OverwriteVerified.
            return Publish(outputDirectory, jobId, format, cancellationToken, () => { }, policy == StemDestinationPolicy.OverwriteVerified);
        }
        finally { StemJobFiles.CleanupStaging(outputDirectory, jobId); }
    }

    /// <summary>Serializes stem publication and storage moves within this process; streams it owns are closed with it.</summary>
    public static PublicationScope AcquireProcessPublicationScope(CancellationToken cancellationToken = default)
    {
        // If cancelled while waiting, this throws without taking the semaphore, so there is
        // nothing to release.
        ProcessPublication.Wait(cancellationToken);
        return new PublicationScope();
    }

    public sealed class PublicationScope : IDisposable
    {
        readonly List<FileStream> _owned = [];
        bool _disposed;

        internal PublicationScope() { }

        /// <summary>Keeps the stream open for the scope's lifetime; disposing the result closes it earlier.</summary>
        public IDisposable Own(FileStream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            lock (_owned)
            {
                // A stream offered after disposal is closed here, so the caller cannot leak it.
                if (_disposed) { stream.Dispose(); throw new ObjectDisposedException(nameof(PublicationScope)); }
                _owned.Add(stream);
            }
            return new Ownership(this, stream);
        }

        void Release(FileStream stream)
        {
            lock (_owned) _owned.Remove(stream);
            stream.Dispose();
        }

        public void Dispose()
        {
            FileStream[] owned;
            lock (_owned)
            {
                // Repeated Dispose calls return here, so the semaphore is released only once.
                if (_disposed) return;
                _disposed = true;
                owned = [.. _owned];
                _owned.Clear();
            }
            // Streams are closed before the release, so the next publisher finds the folder lock
            // free.
            foreach (var stream in owned) stream.Dispose();
            ProcessPublication.Release();
        }

        sealed class Ownership(PublicationScope scope, FileStream stream) : IDisposable
        {
            public void Dispose() => scope.Release(stream);
        }
    }

    internal static string StagingPath(string root, string jobId)
    {
        // The id becomes a folder that is later deleted recursively, so only a plain job id is accepted.
        if (!Guid.TryParseExact(jobId, "N", out _)) throw new ArgumentException("Invalid stem job id.", nameof(jobId));
        // The root is made absolute, so the staging path does not depend on the current directory.
        return Path.Combine(Path.GetFullPath(root), StagingPrefix + jobId);
    }

    static string[] PathsFor(string directory, StemFileFormat format) =>
        StemNames.Select(name => Path.Combine(directory, name + Extension(format))).ToArray();

    /// <summary>
    /// Empty files and links count as missing.
    /// </summary>
    static bool IsOrdinary(FileInfo file) =>
        file.Exists && file.Length > 0 && (file.Attributes & FileAttributes.ReparsePoint) == 0;

    static bool HasPublishedFiles(string directory) =>
        File.Exists(Path.Combine(directory, ManifestName))
        || DiscoverableFormats.SelectMany(format => PathsFor(directory, format)).Any(File.Exists);

    static FileStream OpenFolderLock(string directory)
    {
        PrivateOwnedStorage.RequireOrdinaryPath(directory);
        try { return new FileStream(Path.Combine(directory, LockName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) when (!AudioStorage.IsDiskFull(error))
        { throw new IOException("Another MelbeFenoratory process is publishing stems to this folder. Try again when it has finished.", error); }
    }

    static bool SameContent(string left, string right)
    {
        using var first = File.OpenRead(left);
        using var second = File.OpenRead(right);
        // The length check avoids hashing files of different sizes.
        return first.Length == second.Length && SHA256.HashData(first).AsSpan().SequenceEqual(SHA256.HashData(second));
    }

    sealed record Manifest(int SchemaVersion, StemFileFormat Format, ManifestFile[] Files);
    sealed record ManifestFile(string Name, long Bytes);
}

public static class StemJobFiles
{
    /// <summary>Removes a job's staging folder; returns false when something could not be removed.</summary>
    public static bool CleanupStaging(string root, string jobId)
    {
        var path = StemCacheSets.StagingPath(root, jobId);
        try
        {
            // The whole staging tree is deleted; StagingPath has already limited the name to a
            // plain job id.
            if (Directory.Exists(path)) Directory.Delete(path, true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }
}

/// <summary>A private working folder for one stem job inside the output folder, removed on dispose unless a possibly live process may still use it.</summary>
public sealed class StemJobWorkspace : IDisposable
{
    const string Prefix = ".stem-job-";
    bool _retained, _disposed;

    StemJobWorkspace(string directoryPath) => DirectoryPath = directoryPath;

    public string DirectoryPath { get; }

    public static StemJobWorkspace Create(string outputDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        var path = Path.Combine(Path.GetFullPath(outputDirectory), Prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(outputDirectory);
        // Each workspace is a fresh folder; an existing path is refused rather than reused.
        if (Directory.Exists(path) || File.Exists(path)) throw new IOException("Stem job workspace already exists.");
        PrivateOwnedStorage.EnsureDirectory(path);
        return new StemJobWorkspace(path);
    }

    /// <summary>Leaves the folder in place: an exited helper whose identity cannot be proved may still write to it.</summary>
    public void RetainForPossiblyLiveProcess() => _retained = true;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A retained folder is left in place even on dispose.
        if (_retained) return;
        try { if (Directory.Exists(DirectoryPath)) Directory.Delete(DirectoryPath, true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}

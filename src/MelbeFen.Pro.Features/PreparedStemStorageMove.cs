/*
 * Copies the planned stem folders into a private staging directory under the destination root,
 * hashing every copied byte, then moves each staged folder into the destination. Source files are
 * deleted only after commit and a fresh check against the copy. CopyAsync fills _hashes with one
 * SHA-256 per copied file, and Matches and Complete both read those hashes, so CopyAsync must
 * finish before Complete. Commit only sets the flag that Complete requires. Complete ends by
 * calling Dispose, which removes whatever is left of the staging directory.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

/// <summary>Private staging that owns the copied folders until the move is committed.</summary>
public sealed class PreparedStemStorageMove : IDisposable
{
    private readonly StemStorageMovePlan _plan;
    private readonly string _stage;
    /// <summary>
    /// SHA-256 of each copied file, keyed by Path.Combine(folder name, relative path); looking up a
    /// file CopyAsync never recorded throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, byte[]> _hashes = new(StringComparer.Ordinal);
    private bool _committed;
    /// <summary>Folders promoted into the destination before commit or rollback.</summary>
    public int PromotedFolderCount { get; private set; }

    internal PreparedStemStorageMove(StemStorageMovePlan plan)
    {
        _plan = plan;
        // The stage lives inside the destination root, so each promotion in CopyAsync moves a
        // folder between two paths under the same root; the name is the prefix plus 32 hex digits
        // from the "N" format.
        _stage = Path.Combine(plan.Destination, ".melbefen-stem-move-" + Guid.NewGuid().ToString("N"));
        if (Directory.Exists(_stage) || File.Exists(_stage)) throw new IOException("Move staging already exists.");
        PrivateOwnedStorage.EnsureDirectory(_stage);
    }

    internal async Task CopyAsync(IProgress<StemStorageMoveProgress>? progress, CancellationToken token)
    {
        using StemCacheSets.PublicationScope scope = StemCacheSets.AcquireProcessPublicationScope(token);
        long bytes = 0; var count = 0;
        var reporting = Stopwatch.StartNew();
        // One 64 KiB buffer serves every file, which works because each chunk is awaited and
        // written before the next read.
        var buffer = new byte[64 * 1024];
        foreach (var folder in _plan.Folders)
        {
            var source = Path.Combine(_plan.Source, folder.Name);
            var target = Path.Combine(_stage, folder.Name);
            PrivateOwnedStorage.EnsureDirectory(target);
            foreach (var directory in folder.Directories) PrivateOwnedStorage.EnsureDirectory(Path.Combine(target, directory));
            // Coordination files are never copied: Matches ignores them on the destination side
            // and Complete never deletes them.
            foreach (var file in folder.Files.Where(file => !file.Coordination))
            {
                token.ThrowIfCancellationRequested();
                var sourcePath = Path.Combine(source, file.RelativePath);
                var targetPath = Path.Combine(target, file.RelativePath);
                PrivateOwnedStorage.RequireOrdinaryPath(sourcePath);
                var input = new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    64 * 1024,
                    useAsync: true);
                using (scope.Own(input))
                {
                    // CreateNew makes a leftover file at the staged path throw instead of being
                    // overwritten.
                    var output = PrivateOwnedStorage.OpenFile(targetPath, FileMode.CreateNew);
                    using (scope.Own(output))
                    using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        long copied = 0; int read;
                        while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                        {
                            copied += read;
                            // A source that grew fails at the first chunk crossing its planned
                            // size, e.g. a 1,000-byte plan and a 1,024-byte read, before that
                            // chunk is hashed or written; a source that shrank is caught later by
                            // the length check in Matches.
                            if (copied > file.Bytes) throw new IOException("A source file changed while copying. Original data was retained.");
                            hash.AppendData(buffer, 0, read);
                            await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                            bytes += read; Report();
                        }
                        // Flush(true) forces the data through to the storage device before the
                        // hash is recorded, since the source may later be deleted on the strength
                        // of this copy.
                        output.Flush(true);
                        _hashes.Add(Path.Combine(folder.Name, file.RelativePath), hash.GetHashAndReset());
                    }
                }
                // Set after the output stream is disposed, so no later write to it moves the
                // timestamp.
                File.SetLastWriteTimeUtc(targetPath, file.Modified);
                // Forces a report on the last file, e.g. the third of three, so the final count is
                // not swallowed by the 100 ms throttle.
                Report(++count == _plan.FileCount);
            }
            // Both the source and its staged copy are re-inventoried and re-hashed after each
            // folder; any difference aborts before any folder is promoted.
            if (!Matches(source, folder, token, scope) || !Matches(target, folder, token, scope, destination: true)) throw new IOException("A stem folder changed while copying. Original folders and storage settings were retained.");
        }
        foreach (var folder in _plan.Folders)
        {
            token.ThrowIfCancellationRequested();
            var destination = Path.Combine(_plan.Destination, folder.Name);
            PrivateOwnedStorage.RequireOrdinaryPath(destination);
            // Promotion starts only once every folder is copied and verified; an existing entry at
            // the destination path makes the move throw.
            Directory.Move(Path.Combine(_stage, folder.Name), destination);
            PromotedFolderCount++;
            progress?.Report(new(count, _plan.FileCount, bytes, _plan.Bytes) { PromotedFolders = PromotedFolderCount });
            // Cancel requests promotion rollback, so an observed request cannot
            // continue into the next irreversible folder promotion.
            token.ThrowIfCancellationRequested();
        }

        void Report(bool force = false)
        {
            if (!force && reporting.ElapsedMilliseconds < 100) return;
            progress?.Report(new(count, _plan.FileCount, bytes, _plan.Bytes));
            reporting.Restart();
        }
    }

    /// <summary>
    /// Compares a folder on disk with the plan: directory and file path lists must match in order
    /// under ordinal comparison, and each planned ordinary file must have the planned length and
    /// the hash from CopyAsync. With destination set, coordination files are ignored on both sides;
    /// otherwise each planned coordination entry must appear, equal, in the inventory. When leases
    /// is given, opened streams stay open for the caller instead of closing here.
    /// </summary>
    private bool Matches(string root, StemMoveFolder expected, CancellationToken token, StemCacheSets.PublicationScope scope, List<IDisposable>? leases = null, bool destination = false)
    {
        var actual = StemStorageMigration.Inventory(root, token);
        if (!actual.Directories.SequenceEqual(expected.Directories, StringComparer.Ordinal)) return false;
        var expectedFiles = destination ? expected.Files.Where(file => !file.Coordination).ToArray() : expected.Files;
        var actualFiles = destination ? actual.Files.Where(file => !file.Coordination).ToArray() : actual.Files;
        if (!actualFiles.Select(file => file.RelativePath).SequenceEqual(expectedFiles.Select(file => file.RelativePath), StringComparer.Ordinal)) return false;
        foreach (var file in expected.Files)
        {
            token.ThrowIfCancellationRequested();
            if (file.Coordination)
            {
                if (!destination && !actual.Files.Contains(file)) return false;
                continue;
            }
            // A path that is a coordination entry on disk but an ordinary file in the plan counts
            // as a mismatch.
            if (actual.Files.Single(current => current.RelativePath == file.RelativePath).Coordination) return false;
            var path = Path.Combine(root, file.RelativePath);
            PrivateOwnedStorage.RequireOrdinaryPath(path);
            // Lease streams are opened with FileShare.None except on Windows, where FileShare.Read
            // is used in every case.
            var share = leases is not null && !OperatingSystem.IsWindows() ? FileShare.None : FileShare.Read;
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, share);
            var owned = scope.Own(stream);
            leases?.Add(owned);
            try
            {
                if (stream.Length != file.Bytes || !SHA256.HashData(stream).SequenceEqual(_hashes[Path.Combine(expected.Name, file.RelativePath)])) return false;
            }
            finally { if (leases is null) owned.Dispose(); }
        }
        return true;
    }

    /// <summary>Hand the promoted destination to the persisted root preference's owner.</summary>
    public void Commit() => _committed = true;
    /// <summary>Delete old files only after a committed folder still matches the same streamed hash.</summary>
    public int Complete() => Complete(null);

    internal int Complete(Action? beforeSourceCleanup)
    {
        using var scope = StemCacheSets.AcquireProcessPublicationScope();
        if (!_committed) throw new InvalidOperationException("Save the storage preference before removing original files.");
        var retained = 0;
        foreach (var folder in _plan.Folders)
        {
            var source = Path.Combine(_plan.Source, folder.Name);
            // Keep every destination descriptor across old-file deletion.
            var leases = new List<IDisposable>();
            try
            {
                // A folder whose source or destination no longer matches is counted as retained
                // and left alone; the destination streams stay open in leases until this folder is
                // finished.
                if (!Matches(source, folder, CancellationToken.None, scope) || !Matches(Path.Combine(_plan.Destination, folder.Name), folder, CancellationToken.None, scope, leases, destination: true)) { retained++; continue; }
                beforeSourceCleanup?.Invoke();
                foreach (var file in folder.Files.Where(file => !file.Coordination))
                {
                    var path = Path.Combine(source, file.RelativePath);
                    PrivateOwnedStorage.RequireOrdinaryPath(path);
                    var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                    using var owned = scope.Own(stream);
                    // Each source file is hashed again and deleted only if it still matches the
                    // copied hash; a changed file stays in place.
                    if (SHA256.HashData(stream).SequenceEqual(_hashes[Path.Combine(folder.Name, file.RelativePath)])) File.Delete(path);
                }
                // Longest paths first, so children go before parents; a directory still holding a
                // file, such as a coordination file or one kept by the hash check, makes the
                // non-recursive delete throw and the folder counts as retained.
                foreach (var directory in folder.Directories.OrderByDescending(path => path.Length)) Directory.Delete(Path.Combine(source, directory), false);
                Directory.Delete(source, false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { retained++; }
            finally { foreach (var owned in leases) owned.Dispose(); }
        }
        Dispose();
        return retained;
    }

    public void Dispose()
    {
        // IO and access errors are swallowed, so a stage that cannot be fully removed stays on
        // disk.
        try { DeleteStage(_stage); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Deletes depth-first, checking each entry with RequireOrdinaryPath before entering or
    /// deleting it, then removes the emptied directory.
    /// </summary>
    private static void DeleteStage(string directory)
    {
        if (!Directory.Exists(directory)) return;
        PrivateOwnedStorage.RequireOrdinaryPath(directory);
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            PrivateOwnedStorage.RequireOrdinaryPath(entry);
            if (Directory.Exists(entry)) DeleteStage(entry);
            else File.Delete(entry);
        }
        Directory.Delete(directory, false);
    }
}

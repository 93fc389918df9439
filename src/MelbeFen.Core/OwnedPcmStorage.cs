/*
 * Keeps decoded PCM audio in a temp directory as id-named sets of three files: a .lease held open
 * exclusively by the live owner, a .json ownership marker, and the .f32le data. Create and Release
 * run under Coordinate, which pairs an in-process semaphore with an exclusive lock file. Create
 * first removes stale sets, checks usage against PcmStorageLimits, then creates the three files
 * and hands them to an OwnedPcmFile. That object writes the data once and, on Dispose, calls
 * Release, which deletes data, marker and lease. Sets whose owner died are removed later by
 * Cleanup once their lease can be opened exclusively.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelbeFen.Core;

/// <summary>Limits for the owned temporary PCM storage.</summary>
internal sealed record PcmStorageLimits(
    long TotalBytes = 34_359_738_368,
    long FileBytes = 2_147_483_648,
    int Files = 128,
    int Entries = 4096,
    int StaleDays = 2);

/// <summary>
/// Marker contents; ReadMarker accepts only version 1, the Owner constant, an Id equal to the
/// marker file name, and ReservedBytes above zero and at most FileBytes.
/// </summary>
internal sealed record PcmOwnership(
    int Version,
    string Owner,
    string Id,
    long ReservedBytes);

public sealed class OwnedPcmStorage
{
    /// <summary>
    /// Written to every marker and required on read, so files lacking it are never treated as
    /// owned.
    /// </summary>
    private const string Owner = "MelbeFenoratory normalized PCM";
    private readonly string _root;
    private readonly PcmStorageLimits _limits;
    /// <summary>
    /// Serializes threads in this process, while the lock file opened in Coordinate serializes
    /// processes.
    /// </summary>
    private readonly SemaphoreSlim _coordinationGate = new(1, 1);
    /// <summary>
    /// Matches ids from Guid "N" format: 32 lowercase hex digits followed by .json.
    /// </summary>
    private static readonly Regex MarkerName = new(
        "^[a-f0-9]{32}\\.json$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    public static OwnedPcmStorage Shared { get; } = new(
        Path.Combine(Path.GetTempPath(), "MelbeFen", "pcm-owned-v1"), new());

    internal OwnedPcmStorage(string root, PcmStorageLimits limits)
    {
        // Stored as a full path so DirectoryPath and PathFor results are absolute.
        _root = Path.GetFullPath(root);
        _limits = limits;
    }

    public string DirectoryPath => _root;

    public OwnedPcmFile Create()
    {
        using var _ = Coordinate();
        var snapshot = Inspect();
        // The first pass removes only sets older than StaleDays; only if the limits still fail are
        // recent sets with unheld leases removed too.
        Cleanup(snapshot, DateTime.UtcNow);
        snapshot = Inspect();
        if (!Fits(snapshot))
        {
            Cleanup(snapshot, DateTime.UtcNow, includeRecent: true);
            snapshot = Inspect();
            if (!Fits(snapshot))
            {
                throw new IOException("Temporary audio storage limit reached. Close unused tracks or other application instances and try again.");
            }
        }

        AudioStorage.EnsureAvailable(_root, 134_217_728L, "temporary audio");
        var id = Guid.NewGuid().ToString("N");
        FileStream? lease = null;
        FileStream? writer = null;
        var markerCreated = false;
        try
        {
            // The lease is created first, so the set is held from the start, and the marker
            // precedes the data so data never exists without a marker.
            lease = PrivateOwnedStorage.OpenFile(PathFor(id, ".lease"), FileMode.CreateNew,
                FileShare.None);
            using (var marker = PrivateOwnedStorage.OpenFile(PathFor(id, ".json"), FileMode.CreateNew,
                FileShare.None))
            {
                markerCreated = true;
                // The marker reserves the full FileBytes regardless of eventual size, so Fits
                // counts room the data may still grow into.
                JsonSerializer.Serialize(marker, new PcmOwnership(1, Owner, id, _limits.FileBytes));
                marker.Flush(flushToDisk: true);
            }
            // FileShare.Read lets readers open Path while the data is still being written.
            writer = PrivateOwnedStorage.OpenFile(PathFor(id, ".f32le"), FileMode.CreateNew,
                FileShare.Read);
            return new OwnedPcmFile(this, id, lease, writer, _limits.FileBytes);
        }
        catch
        {
            // Rollback deletes only the files this call got as far as creating; the lease stream
            // is closed before its file is deleted.
            writer?.Dispose();
            if (writer is not null)
            {
                TryDelete(PathFor(id, ".f32le"));
            }
            if (markerCreated)
            {
                TryDelete(PathFor(id, ".json"));
            }
            if (lease is not null)
            {
                lease.Dispose();
                TryDelete(PathFor(id, ".lease"));
            }
            throw;
        }
    }

    /// <summary>
    /// Sums the length of every ordinary file, plus, for each valid marker, its reservation minus
    /// the data already written. Example: a marker reserving 2,147,483,648 bytes with 1,000 bytes
    /// of data adds 2,147,482,648 beyond those 1,000. Directories and reparse points add no bytes
    /// but still count toward entries.Length. The new file must fit a full reservation plus 1024
    /// bytes, the largest marker ReadMarker accepts. The checked sums throw OverflowException on
    /// overflow.
    /// </summary>
    private bool Fits(string[] entries)
    {
        long usage = 0;
        var files = 0;
        foreach (var path in entries)
        {
            if (!IsOrdinaryFile(path))
            {
                continue;
            }
            usage = checked(usage + new FileInfo(path).Length);
            if (ReadMarker(path) is not { } marker)
            {
                continue;
            }
            files++;
            var temporary = PathFor(marker.Id, ".f32le");
            var observed = IsOrdinaryFile(temporary) ? new FileInfo(temporary).Length : 0;
            usage = checked(usage + Math.Max(0, marker.ReservedBytes - observed));
        }
        // New lease, marker and data may all be created.
        return entries.Length + 3 <= _limits.Entries
            && files < _limits.Files
            && usage <= _limits.TotalBytes - _limits.FileBytes - 1024;
    }

    /// <summary>
    /// Runs a cleanup of stale sets only, under the same coordination as Create.
    /// </summary>
    internal void CleanupStale(DateTime now)
    {
        using var _ = Coordinate();
        Cleanup(Inspect(), now);
    }

    /// <summary>
    /// A set is removed only if its marker is valid, both lease and data are ordinary files, and
    /// the lease opens with FileShare.None, which fails while a live owner keeps it open.
    /// </summary>
    private void Cleanup(string[] entries, DateTime now, bool includeRecent = false)
    {
        foreach (var path in entries)
        {
            if (ReadMarker(path) is not { } marker)
            {
                continue;
            }
            // With StaleDays 2, a marker last written three days ago qualifies and one written
            // yesterday is skipped.
            if (!includeRecent && File.GetLastWriteTimeUtc(path) >= now.AddDays(-_limits.StaleDays))
            {
                continue;
            }
            var data = PathFor(marker.Id, ".f32le");
            var lease = PathFor(marker.Id, ".lease");
            if (!IsOrdinaryFile(lease) || !IsOrdinaryFile(data))
            {
                continue;
            }
            try
            {
                using (var exclusive = PrivateOwnedStorage.OpenFile(lease, FileMode.Open, FileShare.None))
                {
                    PrivateOwnedStorage.RequireOrdinaryPath(data);
                    // Data is removed first while the marker still proves ownership.
                    File.Delete(data);
                    File.Delete(path);
                }
                // Deleted only after the exclusive handle has been closed.
                File.Delete(lease);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Deletes the set only when its marker still names this id; the finally closes the lease on
    /// every path, including the early return.
    /// </summary>
    internal void Release(string id, FileStream lease)
    {
        try
        {
            using var _ = Coordinate(releasing: true);
            if (ReadMarker(PathFor(id, ".json"))?.Id != id)
            {
                return;
            }
            var data = PathFor(id, ".f32le");
            PrivateOwnedStorage.RequireOrdinaryPath(data);
            File.Delete(data);
            File.Delete(PathFor(id, ".json"));
            // Closing this lease is the liveness signal that lets future collectors only remove exited owners.
            lease.Dispose();
            TryDelete(PathFor(id, ".lease"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The marker remains if this fails and may be reclaimed once it is stale.
        }
        finally
        {
            lease.Dispose();
        }
    }

    internal string PathFor(string id, string extension) =>
        Path.Combine(_root, id + extension);

    /// <summary>
    /// Waits on the semaphore, then opens the lock file with FileShare.None, retrying every 10 ms
    /// for up to 2 seconds while the open fails with one of the listed error codes. Any other
    /// failure or a timeout releases the semaphore and rethrows. On success the returned
    /// WorkspaceCoordination owns both the lock stream and the semaphore.
    /// </summary>
    private IDisposable Coordinate(bool releasing = false)
    {
        _coordinationGate.Wait();
        try
        {
            // Outside this macOS release path the directory is ensured and the lock opened with
            // OpenOrCreate; on it, FileMode.Open throws if the lock is gone, and Release swallows
            // that IOException.
            var releaseObserved = releasing && OperatingSystem.IsMacOS();
            var lockPath = Path.Combine(_root, ".workspace.lock");
            if (releaseObserved)
            {
                // Releasing must not recreate the lock path.
                PrivateOwnedStorage.RequireOrdinaryPath(lockPath);
            }
            else
            {
                PrivateOwnedStorage.EnsureDirectory(_root);
            }
            var contention = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return new WorkspaceCoordination(releaseObserved
                        ? new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)
                        : PrivateOwnedStorage.OpenFile(lockPath, FileMode.OpenOrCreate, FileShare.None),
                        _coordinationGate);
                }
                catch (IOException exception) when (((exception.HResult & 0xFFFF) is 11 or 32 or 33
                    || (OperatingSystem.IsMacOS() && exception.HResult == 35))
                    && contention.Elapsed < TimeSpan.FromSeconds(2))
                {
                    Thread.Sleep(10);
                }
            }
        }
        catch
        {
            _coordinationGate.Release();
            throw;
        }
    }

    private string[] Inspect()
    {
        PrivateOwnedStorage.RequireOrdinaryPath(_root);
        // Taking one more than the limit detects an oversized directory without enumerating all of
        // it.
        var entries = Directory.EnumerateFileSystemEntries(_root).Take(_limits.Entries + 1).ToArray();
        return entries.Length > _limits.Entries
            ? throw new IOException("Temporary audio inspection limit reached.")
            : entries;
    }

    /// <summary>
    /// Returns null rather than throwing for any file that is not a valid marker of this storage.
    /// </summary>
    private PcmOwnership? ReadMarker(string path)
    {
        if (!MarkerName.IsMatch(Path.GetFileName(path)) || !IsOrdinaryFile(path)
            || new FileInfo(path).Length > 1024)
        {
            return null;
        }
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var data = new byte[1025];
            // Up to 1025 bytes are read, so a file that grew past 1024 bytes after the length
            // check is still rejected.
            var count = stream.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
            if (count > 1024)
            {
                return null;
            }
            var marker = JsonSerializer.Deserialize<PcmOwnership>(data.AsSpan(0, count));
            return marker is { Version: 1, Owner: Owner }
                && marker.Id + ".json" == Path.GetFileName(path)
                && marker.ReservedBytes > 0 && marker.ReservedBytes <= _limits.FileBytes
                ? marker : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException) {}
        return null;
    }

    /// <summary>
    /// Missing paths count as not ordinary; other attribute errors propagate.
    /// </summary>
    private static bool IsOrdinaryFile(string path)
    {
        try
        {
            return (File.GetAttributes(path)
                & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            PrivateOwnedStorage.RequireOrdinaryPath(path);
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {}
    }

    /// <summary>
    /// Dispose closes the lock stream and then releases the semaphore in a finally; the exchange
    /// ensures a repeated Dispose releases it only once.
    /// </summary>
    private sealed class WorkspaceCoordination : IDisposable
    {
        private readonly SemaphoreSlim _gate;
        private FileStream? _stream;

        public WorkspaceCoordination(FileStream stream, SemaphoreSlim gate)
        {
            _gate = gate;
            _stream = stream;
        }

        public void Dispose()
        {
            var stream = Interlocked.Exchange(ref _stream, null);
            if (stream is null)
            {
                return;
            }
            try
            {
                stream.Dispose();
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}

/// <summary>
/// Owns one data file and its lease; CopyFromAsync may run once, and Dispose hands the lease to
/// Release.
/// </summary>
public sealed class OwnedPcmFile : IDisposable
{
    private readonly OwnedPcmStorage _storage;
    private readonly string _id;
    private readonly long _limit;
    private FileStream? _lease;
    private FileStream? _writer;
    private int _copyStarted;

    internal OwnedPcmFile(OwnedPcmStorage storage, string id, FileStream lease, FileStream writer, long limit)
    {
        _storage = storage;
        _id = id;
        _lease = lease;
        _writer = writer;
        _limit = limit;
    }

    public string Path => _storage.PathFor(_id, ".f32le");

    public async Task CopyFromAsync(Stream source, CancellationToken cancellationToken = default)
    {
        // Any second call throws, even when the first one failed.
        if (Interlocked.Exchange(ref _copyStarted, 1) != 0)
        {
            throw new InvalidOperationException("Temporary audio copying has already started.");
        }
        var writer = _writer ?? throw new InvalidOperationException("Temporary audio has already been completed.");
        var buffer = new byte[64 * 1024];
        long total = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total = checked(total + count);
            // The check precedes the write, so a chunk that would cross the limit is never
            // written; the writer stays open and Dispose later removes the set.
            if (total > _limit)
            {
                throw new IOException("Decoded audio exceeds the temporary file limit.");
            }
            await writer.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
        }
        // Closing the writer and clearing it marks the data complete; Dispose then skips it.
        writer.Flush(flushToDisk: true);
        writer.Dispose();
        _writer = null;
    }

    public void Dispose()
    {
        // The exchange makes only the first Dispose release the set.
        var lease = Interlocked.Exchange(ref _lease, null);
        if (lease is null)
        {
            return;
        }
        try
        {
            _writer?.Dispose();
            _writer = null;
        }
        finally
        {
            _storage.Release(_id, lease);
        }
    }
}

/*
 * Holds a cache-directory ownership stream and, when given a positive candidate budget, a freshly
 * created uniquely named .partial file that the caller fills by path before publishing it as the
 * cached optimized model. TryPublish checks the candidate's size and the cache's reported totals,
 * moves the candidate over CachedPath, and always discards the candidate afterwards. Dispose
 * removes any leftover candidate and then closes the ownership stream. After Dispose,
 * HasCachedModel and TryPublish throw ObjectDisposedException.
 */
using System.Security.Cryptography;

namespace MelbeFen.Core;

public sealed class OptimizedModelCacheLease : IDisposable
{
    /// <summary>
    /// Becomes null on Dispose, which is what RequireActive tests.
    /// </summary>
    private FileStream? _ownership;
    private readonly string _root;
    private readonly ModelCacheLimits _limits;
    /// <summary>
    /// Largest candidate length TryPublish accepts; zero or less means no candidate file is
    /// created.
    /// </summary>
    private readonly long _candidateBudget;
    /// <summary>
    /// Set only after CreateNew succeeded, so RemoveTemporary deletes only a file this lease made
    /// itself.
    /// </summary>
    private readonly string? _ownedTemporary;

    internal OptimizedModelCacheLease(
        string root,
        string modelHash,
        FileStream ownership,
        ModelCacheLimits limits,
        long candidateBudget)
    {
        _root = root;
        _ownership = ownership;
        _limits = limits;
        _candidateBudget = candidateBudget;
        CachedPath = Path.Combine(root, modelHash + ".optimized.onnx");

        // Without a budget TemporaryPath stays null and TryPublish always returns false.
        if (candidateBudget <= 0)
        {
            return;
        }

        // A new GUID per lease keeps concurrent leases for the same hash from sharing a candidate,
        // and CreateNew refuses an existing file instead of truncating it.
        var path = Path.Combine(root, modelHash + "." + Guid.NewGuid().ToString("N") + ".partial");
        // If creation fails with an I/O or access error, TemporaryPath stays null and the lease
        // still serves reads of CachedPath.
        try
        {
            // The stream is closed at once; the empty file is left for the caller to write.
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                _ownedTemporary = path;
            }
            TemporaryPath = path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    public string CachedPath { get; }
    public string? TemporaryPath { get; }
    public bool HasCachedModel
    {
        get
        {
            RequireActive();
            OptimizedModelCache.RequireOrdinary(CachedPath);
            // A zero-length file counts as no cached model.
            return File.Exists(CachedPath) && new FileInfo(CachedPath).Length > 0;
        }
    }

    public bool TryPublish()
    {
        RequireActive();
        if (TemporaryPath is null || !File.Exists(TemporaryPath))
        {
            return false;
        }
        try
        {
            OptimizedModelCache.RequireOrdinary(TemporaryPath);
            OptimizedModelCache.RequireOrdinary(CachedPath);
            var length = new FileInfo(TemporaryPath).Length;
            var entries = OptimizedModelCache.Inspect(_root, _limits);
            // Example: with a budget of 100 bytes, a 150-byte candidate is refused, as is an empty
            // one; the limits are checked against the existing entries, not including the
            // candidate.
            if (length <= 0 || length > _candidateBudget
                || entries.Sum(static file => file.Length) > _limits.Bytes
                || entries.Count > _limits.Files)
            {
                return false;
            }

            // Replaces any model already cached under this hash.
            File.Move(TemporaryPath, CachedPath, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or OverflowException)
        {
            return false;
        }
        finally
        {
            // After a successful move nothing is left at the candidate path; on refusal or failure
            // the candidate is discarded, so a second call finds no file and returns false.
            RemoveTemporary();
        }
    }

    private void RequireActive() =>
        ObjectDisposedException.ThrowIf(_ownership is null, this);

    /// <summary>Best-effort removal of the temporary file this lease created.</summary>
    private void RemoveTemporary()
    {
        if (_ownedTemporary is null)
        {
            return;
        }
        try
        {
            OptimizedModelCache.RequireOrdinary(_ownedTemporary);
            File.Delete(_ownedTemporary);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        // The exchange lets only the first Dispose, even under concurrent calls, do the cleanup.
        var ownership = Interlocked.Exchange(ref _ownership, null);
        if (ownership is null)
        {
            return;
        }
        try
        {
            RemoveTemporary();
        }
        finally
        {
            // The ownership stream is closed last, after the candidate has been removed.
            ownership.Dispose();
        }
    }
}

/*
 * Keeps a flat directory of optimized ONNX models named by a lowercase hex SHA-256, guarded by an
 * exclusive lock file. TryAcquireAt takes the lock, removes stale partial files, measures what
 * remains and works out how many bytes a new model may use, then hands the lock and that budget to
 * a lease. MeasureAt reports the size of the model and partial files, and ClearAt deletes them
 * while holding the same lock. Every path passes RequireOrdinary, which rejects filesystem links,
 * and Inspect throws rather than list more entries than the inspection limit.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace MelbeFen.Core;

/// <summary>
/// Available is false when inspection failed, and only then does ClearRestrictionReason carry a
/// message.
/// </summary>
public sealed record ModelCacheInventory(long Bytes, int Files, bool Available = true)
{
    public long TotalBytes => Bytes;
    public string? ClearRestrictionReason => Available ? null
        : "Cache size unavailable. Check cache access and contents. Inspection is limited to 4,096 entries.";
}
public sealed record ModelCacheClearResult(long BytesDeleted, int FilesDeleted);
/// <summary>
/// Defaults: 2,147,483,648 bytes in total, 8 files, at most 536,870,912 bytes for one new model,
/// partial files expire after 2 days, and at most 4,096 directory entries are inspected.
/// </summary>
internal sealed record ModelCacheLimits(
    long Bytes = 2147483648L,
    int Files = 8,
    long CandidateBytes = 536870912L,
    int PartialAgeDays = 2,
    int InspectedEntries = 4096);

public static class OptimizedModelCache
{
    internal const string LockName = ".model-cache.lock";

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "MelbeFen", "onnx-cache");

    public static OptimizedModelCacheLease? TryAcquire(string modelHash, long sourceBytes)
        => TryAcquireAt(DefaultPath, modelHash, sourceBytes);

    internal static OptimizedModelCacheLease? TryAcquireAt(string root, string modelHash, long sourceBytes,
        ModelCacheLimits? limits = null, DateTime? now = null)
    {
        // Only exactly 64 lowercase hex characters are accepted, so uppercase hashes are rejected,
        // as the file-name patterns below also require.
        if (modelHash.Length != 64 || !modelHash.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new ArgumentException(
                "A canonical model SHA-256 is required.", nameof(modelHash));

        if (sourceBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceBytes));
        limits ??= new ModelCacheLimits();
        FileStream? lockStream = null;
        try
        {
            lockStream = Acquire(root);
            // Partial files last written more than PartialAgeDays before now are deleted. The now
            // parameter lets callers fix the clock.
            foreach (FileInfo file in Inspect(root, limits).Where(file =>
                PartialName.IsMatch(file.Name) &&
                file.LastWriteTimeUtc < (now ?? DateTime.UtcNow).AddDays(-limits.PartialAgeDays)))
            {
                RequireOrdinary(file.FullName);
                File.Delete(file.FullName);
            }

            // The directory is inspected again so that the deletions above are reflected in the
            // totals.
            List<FileInfo> files = Inspect(root, limits);
            long currentBytes = files.Sum(static file => file.Length);
            // The budget is the lesser of the per-model cap and the space left under the total.
            // With a 2,000 MiB total and 1,700 MiB used, 300 MiB remain. If usage is over the
            // total, Max keeps the budget at zero.
            long candidateLimit = Math.Min(limits.CandidateBytes,
                Math.Max(0L, limits.Bytes - currentBytes));
            // A reservation needs a free file slot and room for the source plus half of it, capped
            // at 128 MiB of headroom. A 100 MiB source needs 150 MiB and fits in 300 MiB. A 400
            // MiB source needs 528 MiB and does not.
            bool reserved = files.Count < limits.Files && candidateLimit >= checked(sourceBytes +
                Math.Min(sourceBytes / 2, 128L * 1024 * 1024));
            if (reserved)
            {
                try
                {
                    // If there is not enough free disk space for the source plus 128 MiB, the
                    // lease is still returned, but with a budget of zero.
                    AudioStorage.EnsureAvailable(
                        root, checked(sourceBytes + 128L * 1024 * 1024), "model cache");
                }
                catch (IOException)
                {
                    reserved = false;
                }
            }

            // The lease takes ownership of the lock stream. Setting the local to null stops the
            // finally block from releasing the lock.
            var lease = new OptimizedModelCacheLease(
                root, modelHash, lockStream, limits, reserved ? candidateLimit : 0L);
            lockStream = null;
            return lease;
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or NotSupportedException or OverflowException)
        {
            // If the lock is busy, a link is found, a limit is reached or arithmetic overflows, no
            // lease is returned. The finally block releases any lock already taken.
            return null;
        }
        finally
        {
            lockStream?.Dispose();
        }
    }

    public static ModelCacheInventory Measure() => MeasureAt(DefaultPath);

    internal static ModelCacheInventory MeasureAt(string root)
    {
        try
        {
            RequireOrdinary(root);
            // A missing directory counts as an available, empty cache. Any inspection failure
            // reports Available as false.
            if (!Directory.Exists(root))
                return new ModelCacheInventory(0, 0);
            FileInfo[] files = Inspect(root, new ModelCacheLimits()).Where(IsClearable).ToArray();
            return new ModelCacheInventory(files.Sum(static file => file.Length), files.Length);
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or NotSupportedException or OverflowException)
        {
            return new ModelCacheInventory(0, 0, false);
        }
    }

    public static ModelCacheClearResult Clear(bool inferenceActive)
        => ClearAt(DefaultPath, inferenceActive);

    internal static ModelCacheClearResult ClearAt(string root, bool inferenceActive)
    {
        if (inferenceActive)
            throw new InvalidOperationException(
                "Model cache cannot be cleared while stem creation is active.");
        RequireOrdinary(root);
        if (!Directory.Exists(root))
            return new ModelCacheClearResult(0L, 0);
        FileStream lockStream;
        // A lease holding the lock causes an IOException here, which is reported as an in-use
        // error.
        try { lockStream = Acquire(root); }
        catch (IOException)
        {
            throw new InvalidOperationException(
                "Model cache is in use or unavailable. Wait for stem creation to finish and try again.");
        }
        using (lockStream)
        {
            long bytes = 0L;
            int files = 0;
            // Only model and partial names are deleted. Other files stay, and the lock file is
            // never listed.
            foreach (FileInfo file in Inspect(root, new ModelCacheLimits()).Where(IsClearable))
            {
                RequireOrdinary(file.FullName);
                // The length is read before deletion. The checked sum throws rather than wrap.
                long length = file.Length;
                File.Delete(file.FullName);
                bytes = checked(bytes + length);
                files++;
            }
            return new ModelCacheClearResult(bytes, files);
        }
    }

    private static bool IsClearable(FileInfo file)
        => ModelName.IsMatch(file.Name) || PartialName.IsMatch(file.Name);

    private static FileStream Acquire(string root)
    {
        RequireOrdinary(root);
        Directory.CreateDirectory(root);
        string lockPath = Path.Combine(root, LockName);
        RequireOrdinary(lockPath);
        // FileShare.None makes this handle exclusive, so a second Acquire fails while it is open.
        return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Only the top level is listed. Directories, reparse points and the lock file are skipped.
    /// </summary>
    internal static List<FileInfo> Inspect(string root, ModelCacheLimits limits)
    {
        RequireOrdinary(root);
        string[] entries = Directory.EnumerateFileSystemEntries(root)
            .Take(limits.InspectedEntries + 1).ToArray();
        if (entries.Length > limits.InspectedEntries) throw new IOException("Model cache inspection limit reached.");
        var result = new List<FileInfo>();
        foreach (string entry in entries)
        {
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                continue;
            string name = Path.GetFileName(entry);
            if (name == LockName) continue;
            result.Add(new FileInfo(entry));
        }
        return result;
    }

    /// <summary>
    /// Walks from the full path up to the filesystem root and throws if any existing component is a
    /// reparse point. Components that do not exist yet are skipped.
    /// </summary>
    internal static void RequireOrdinary(string path)
    {
        string full = Path.GetFullPath(path);
        for (string? item = full; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(item); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) == 0) continue;
            // On macOS, the system links /var, /tmp and /etc are allowed only when they resolve to
            // the matching /private directory.
            if (OperatingSystem.IsMacOS() && item is "/var" or "/tmp" or "/etc" &&
                new DirectoryInfo(item).ResolveLinkTarget(true)?.FullName == "/private" + item)
                continue;
            throw new IOException("Model cache cannot follow filesystem links.");
        }
    }

    /// <summary>
    /// Finished models are named hash.optimized.onnx, and partial files are named
    /// hash.32-hex-characters.partial.
    /// </summary>
    private static readonly Regex ModelName = new("^[a-f0-9]{64}\\.optimized\\.onnx$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex PartialName = new("^[a-f0-9]{64}\\.[a-f0-9]{32}\\.partial$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
}

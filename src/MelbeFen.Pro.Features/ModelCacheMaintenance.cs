/*
 * Makes sure cache maintenance only acts on the application's own model cache folder, then hands
 * measuring and clearing to OptimizedModelCache. After a clear, it walks the top level of the
 * folder to report what remains: ordinary files count as retained bytes, and folders or links
 * count as unreachable entries.
 */
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed record CacheClearResult(long BytesDeleted, int FilesDeleted, long BytesRetained = 0,
    int UnreachableFiles = 0, long UnreachableBytes = 0, string? Message = null)
{
    /// <summary>
    /// FilesRemoved and BytesVerified simply return FilesDeleted and BytesDeleted.
    /// </summary>
    public int FilesRemoved => FilesDeleted;
    public long BytesVerified => BytesDeleted;
}

public static class ModelCacheMaintenance
{
    public static string DefaultPath => OptimizedModelCache.DefaultPath;

    public static ModelCacheInventory Measure(string path)
    {
        RequireDefaultPath(path);
        return OptimizedModelCache.Measure();
    }

    public static CacheClearResult Clear(string path, bool inferenceActive = false)
    {
        RequireDefaultPath(path);
        var result = OptimizedModelCache.Clear(inferenceActive);
        // What stays behind: other versions' files are retained; folders and links are not inspected.
        long retained = 0, unreachableBytes = 0;
        var unreachableFiles = 0;
        if (Directory.Exists(path))
        {
            foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                // The lock file is skipped, so it counts toward neither total.
                if (entry.Name == ".model-cache.lock") continue;
                if (entry is FileInfo file && file.LinkTarget is null)
                {
                    retained += file.Length;
                    continue;
                }
                unreachableFiles++;
                // Each entry that is not a plain file, or is a link, adds one to the unreachable
                // count. Only a real directory adds bytes, summed over all its nested files with
                // reparse points skipped.
                if (entry is DirectoryInfo directory && directory.LinkTarget is null)
                    unreachableBytes += directory.EnumerateFiles("*", new EnumerationOptions
                        { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum(item => item.Length);
            }
        }
        return new CacheClearResult(result.BytesDeleted, result.FilesDeleted, retained, unreachableFiles, unreachableBytes,
            Directory.Exists(path) ? null : "The model cache folder does not exist.");
    }

    private static void RequireDefaultPath(string path)
    {
        // Both paths are made absolute and have trailing separators removed before the comparison,
        // which ignores case only on Windows. There, C:\Cache\ and c:\cache match.
        if (!string.Equals(
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(DefaultPath).TrimEnd(Path.DirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Only the application's dedicated model cache can be maintained.");
        }
    }
}

using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed record CacheClearResult(long BytesDeleted, int FilesDeleted);

public static class ModelCacheMaintenance
{
    public static string DefaultPath => OptimizedModelCache.DefaultPath;

    public static ModelCacheInventory Measure(string path)
    {
        RequireDefaultPath(path);
        return OptimizedModelCache.Measure();
    }

    public static CacheClearResult Clear(string path, bool inferenceActive)
    {
        RequireDefaultPath(path);
        var result = OptimizedModelCache.Clear(inferenceActive);
        return new CacheClearResult(result.BytesDeleted, result.FilesDeleted);
    }

    private static void RequireDefaultPath(string path)
    {
        if (!string.Equals(
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(DefaultPath).TrimEnd(Path.DirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Only the application's dedicated model cache can be maintained.");
        }
    }
}

/*
 * Treats two path strings as one location when their full forms match, after trailing separators
 * are trimmed. Hashing uses the same normalization and the same case rule, so the comparer also
 * works for dictionary keys.
 */
namespace MelbeFen.Core;

/// <summary>Compares file-system paths by their full form, ignoring case on Windows as the file system does.</summary>
public sealed class FileSystemPathComparer : IEqualityComparer<string>
{
    public static FileSystemPathComparer Instance { get; } = new();

    private static StringComparer Comparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private FileSystemPathComparer() { }

    public static bool SameLocation(string left, string right) => Instance.Equals(left, right);

    public bool Equals(string? x, string? y) =>
        ReferenceEquals(x, y) || (x is not null && y is not null && Comparer.Equals(Normalize(x), Normalize(y)));

    public int GetHashCode(string path) => Comparer.GetHashCode(Normalize(path));

    private static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        // Blank paths and paths that GetFullPath rejects are compared as written; relative paths
        // resolve against the current directory.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }
}

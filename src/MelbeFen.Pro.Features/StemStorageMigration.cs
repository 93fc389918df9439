using System.Text.Json;
using System.Text.RegularExpressions;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

sealed record StemMoveFile(string RelativePath, long Bytes, DateTime Modified, bool Coordination = false);
sealed record StemMoveFolder(string Name, string[] Directories, StemMoveFile[] Files);

/// <summary>Complete inventory for a track migration.</summary>
public sealed class StemStorageMovePlan
{
    /// <summary>
    /// FileCount leaves out coordination lock files while Bytes sums every file. Coordination files
    /// are zero-length, so they add nothing to Bytes.
    /// </summary>
    internal StemStorageMovePlan(string source, string destination, StemMoveFolder[] folders)
    {
        Source = source;
        Destination = destination;
        Folders = folders;
        FileCount = folders.Sum(folder => folder.Files.Count(file => !file.Coordination));
        Bytes = folders.Sum(folder => folder.Files.Sum(file => file.Bytes));
    }
    public string Source { get; }
    public string Destination { get; }
    public int FolderCount => Folders.Length;
    public int FileCount { get; }
    public long Bytes { get; }
    public IReadOnlyList<string> FolderNames => Array.AsReadOnly(Folders.Select(folder => folder.Name).ToArray());
    internal StemMoveFolder[] Folders { get; }
}

public static class StemStorageMigration
{
    const int MaxEntries = 100_000;
    internal static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    public static bool SameLocation(string left, string right) => string.Equals(CanonicalPath(left), CanonicalPath(right), PathComparison);

    /// <summary>
    /// Off macOS this only makes the path full and drops a trailing separator. On macOS each
    /// existing component takes its on-disk spelling, exact match first, then case-insensitive, so
    /// two spellings of one folder compare equal. Components that do not exist keep the caller's
    /// spelling.
    /// </summary>
    static string CanonicalPath(string path)
    {
        string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!OperatingSystem.IsMacOS()) return normalized;
        PrivateOwnedStorage.RequireOrdinaryPath(normalized);
        string root = Path.GetPathRoot(normalized)!;
        string[] parts = normalized[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        for (int index = 0; index < parts.Length; ++index)
        {
            string part = parts[index];
            string candidateAbsolute = Path.Combine(root, part);
            if (!Directory.Exists(candidateAbsolute) && !File.Exists(candidateAbsolute)) root = candidateAbsolute;
            else
            {
                // Takes one more than the limit so an oversized directory is detected without
                // listing all of it.
                string[] entries = Directory.EnumerateFileSystemEntries(root).Take(MaxEntries + 1).ToArray();
                if (entries.Length > MaxEntries) throw new IOException("Too many storage entries to compare safely.");
                root = entries.FirstOrDefault(entry => Path.GetFileName(entry) == part)
                    ?? entries.FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase))
                    ?? candidateAbsolute;
            }
            // macOS exposes short top-level system roots through a Data layer. Collapse that compatibility
            // layer without replacing an intentional user-chosen symlink lower in the path.
            if (root is "/tmp" or "/var" or "/etc")
                root = new DirectoryInfo(root).ResolveLinkTarget(true)?.FullName ?? root;
        }
        return root;
    }

    /// <summary>Inspects the storage folder; this operation makes no changes.</summary>
    public static StemStorageMovePlan Inspect(string source, string destination, CancellationToken cancellationToken = default)
    {
        // Trimming makes "/a/" and "/a" the same root.
        source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        PrivateOwnedStorage.RequireOrdinaryPath(source);
        PrivateOwnedStorage.RequireOrdinaryPath(destination);
        List<StemMoveFolder> folders = new();
        int retainedEntries = 0;
        if (Directory.Exists(source))
        {
            // Enumerate only top-level names directly under the selected root.
            foreach (string childPath in Directory.EnumerateFileSystemEntries(source))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Every top-level name counts toward the limit, including names the pattern
                // rejects.
                if (++retainedEntries > MaxEntries) throw new IOException("Too many storage entries to move safely at once.");
                // The pattern is case-sensitive. "Song-0123456789AB" matches; lowercase hex or an
                // 11-digit suffix does not.
                if (!TrackFolder.IsMatch(Path.GetFileName(childPath))) continue;
                PrivateOwnedStorage.RequireOrdinaryPath(childPath);
                // A matching name that is a file is left out of the plan.
                if (!Directory.Exists(childPath)) continue;
                string[] directories;
                StemMoveFile[] files;
                try
                {
                    (directories, files) = Inventory(childPath, cancellationToken);
                    // checked makes a huge inventory throw instead of wrapping below the limit.
                    retainedEntries = checked(retainedEntries + directories.Length + files.Length);
                    if (retainedEntries > MaxEntries) throw new IOException("Too many storage entries to move safely at once.");
                    // Stem sets prove themselves by a committed manifest. Recordings also prove themselves
                    // by a fixed-schema take metadata, independently of the higher-level library catalog.
                    if (StemCacheSets.Discover(childPath) is null && !HasRecording(childPath, files)
                        // A library track has a fixed internal identity even before its recordings/cache
                        // manifests are all present.
                        && !TrackStorageIdentity.HasBinding(childPath)
                        && !TrackStorageIdentity.HasBinding(Path.Combine(childPath, ".recording-v2"))) continue;
                }
                catch (UnauthorizedAccessException)
                {
                    // Permission is not a safe reason to expose an arbitrary folder to the destructive Move/Erase
                    // operation. Fail closed: leave the folder where the OS owner placed it and do not move it.
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    // The subtree may be renamed or deleted after the top-level listing. Skip it like the
                    // missing-file case below instead of failing the whole inspection.
                    continue;
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
				// Transient inspection contention only excludes a folder from this migration candidate.
				// Identity, permission, filesystem and policy faults stay typed and fail inspection.
				catch (IOException ex) when (IsInspectionContention(ex.HResult, OperatingSystem.IsWindows(), OperatingSystem.IsMacOS())) { continue; }
                folders.Add(new StemMoveFolder(Path.GetFileName(childPath), directories, files));
            }
        }
        return new StemStorageMovePlan(source, destination, folders.ToArray());
    }

    /// <summary>
    /// On Windows the low 16 bits carry the Win32 code: 0x80070020 &amp; 0xFFFF = 32 (sharing
    /// violation), and 33 is a lock violation. Elsewhere the HResult is compared as the raw errno:
    /// 35 on macOS, 11 otherwise.
    /// </summary>
    internal static bool IsInspectionContention(int hresult, bool windows, bool mac)
    {
        if (windows)
        {
            int win32 = hresult & 0xFFFF;
            return win32 is 32 or 33;
        }
        // macOS/POSIX is EAGAIN, not Windows EBUSY (HRESULT 0x80070020).
        return hresult == (mac ? 35 : 11);
    }

    static bool HasRecording(string root, StemMoveFile[] files)
    {
        using var scope = StemCacheSets.AcquireProcessPublicationScope(default);
        // The 1 MiB bound is checked here on the inventoried size and again on the opened file,
        // because the file can change in between.
        foreach (StemMoveFile file in files.Where(file => Path.GetFileName(file.RelativePath) == "recording.json" && file.Bytes is > 0 and <= 1_048_576))
        {
            string parent = Path.GetDirectoryName(file.RelativePath)!;
            // Relevant recording layouts: <track>/recording.json, <track>/.recording-v2/recording.json or
            // <track>/.recording-v2/history/<32-hex>/recording.json. Ignore recording.json files elsewhere.
            string v2 = parent == ".recording-v2" ? string.Empty
                : parent.StartsWith(".recording-v2" + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? parent[(".recording-v2".Length + 1)..] : parent;
            // Parent ".recording-v2/history/<32-hex>" gives v2 "history/<32-hex>" and is accepted.
            // Parent "notes" gives "notes", whose directory name is empty, so it is skipped. A
            // recording.json at the track root gives an empty v2 and is accepted.
            if (v2.Length != 0 && (Path.GetDirectoryName(v2) != "history" || !Guid.TryParseExact(Path.GetFileName(v2), "N", out _)))
                continue;
            try
            {
                var stream = new FileStream(Path.Combine(root, file.RelativePath), FileMode.Open, FileAccess.Read, FileShare.Read);
                using var _ = scope.Own(stream);
                if (stream.Length > 1_048_576) continue;
                byte[] bytes = new byte[(int)stream.Length];
                stream.ReadExactly(bytes);
                // A file that grew after its length was read is ignored, not parsed partially.
                if (stream.ReadByte() != -1) continue;
                var metadata = JsonSerializer.Deserialize<RecordingTakeMetadata>(bytes);
                if (metadata is not { SchemaVersion: RecordingTakeMetadata.CurrentSchemaVersion, MasterFile: RecordingStorage.MasterFileName, SynchronizedFile: RecordingStorage.SynchronizedFileName })
                    continue;
                // Both referenced media files must be in the inventory, beside the metadata, with
                // nonzero size.
                if (files.Any(item => item.RelativePath == Path.Combine(parent, metadata.MasterFile) && item.Bytes > 0)
                    && files.Any(item => item.RelativePath == Path.Combine(parent, metadata.SynchronizedFile) && item.Bytes > 0)) return true;
            }
            catch (JsonException) { }
        }
        return false;
    }

    /// <summary>
    /// This is a depth-first walk with an explicit stack. The limit is checked before each add, so
    /// at most MaxEntries entries are collected. Both results are sorted ordinally so the same tree
    /// always yields the same plan.
    /// </summary>
    internal static (string[] Directories, StemMoveFile[] Files) Inventory(string root, CancellationToken cancellationToken)
    {
        List<string> directories = new();
        List<StemMoveFile> files = new();
        Stack<string> pending = new([root]);
        while (pending.TryPop(out string? current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            PrivateOwnedStorage.RequireOrdinaryPath(current);
            foreach (string path in Directory.EnumerateFileSystemEntries(current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                PrivateOwnedStorage.RequireOrdinaryPath(path);
                if (directories.Count + files.Count >= MaxEntries) throw new IOException("Too many storage entries to move safely at once.");
                string relative = Path.GetRelativePath(root, path);
                if (Directory.Exists(path)) { directories.Add(relative); pending.Push(path); }
                else
                {
                    FileInfo file = new(path);
                    // Only a zero-length .stem-publish.lock directly under the track root counts.
                    // SameLocation applies the platform's case rules.
                    bool coordination = file.Length == 0 && SameLocation(path, Path.Combine(root, ".stem-publish.lock"));
                    files.Add(new StemMoveFile(relative, file.Length, file.LastWriteTimeUtc, coordination));
                }
            }
        }
        return (directories.Order(StringComparer.Ordinal).ToArray(), files.OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Appending a separator keeps "/a/b" from counting as the parent of "/a/bc".
    /// </summary>
    static bool IsWithin(string parent, string child)
    {
        parent = CanonicalPath(parent); child = CanonicalPath(child);
        // StartsWith is case-sensitive; Windows and common macOS volumes are
        // case-insensitive, so the same directory can otherwise be hidden by
        // changing only the volume/drive letter casing.
        return child.StartsWith(Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>
    /// Copies and exhaustively verifies a prepared move. The source is not changed here,
    /// so cancellation or error leaves the original authoritative set intact. If only some
    /// stem sets were copied, the exception carries that count.
    /// </summary>
    public static async Task<PreparedStemStorageMove> PrepareAsync(StemStorageMovePlan plan, IProgress<StemStorageMoveProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Containment is checked both ways: neither folder may sit inside the other.
        if (SameLocation(plan.Source, plan.Destination) || IsWithin(plan.Source, plan.Destination) || IsWithin(plan.Destination, plan.Source))
            throw new IOException("Choose separate storage folders; one cannot contain the other.");
        foreach (StemMoveFolder folder in plan.Folders)
        {
            string destination = Path.Combine(plan.Destination, folder.Name);
            PrivateOwnedStorage.RequireOrdinaryPath(destination);
            // Any existing entry at a destination name stops the move before anything is created.
            if (Directory.Exists(destination) || File.Exists(destination))
                throw new IOException("A track folder already exists at the destination. No folders were moved or overwritten.");
        }
        // Fail before creating a fresh destination or staging a large move if the volume is already low.
        // Leave more headroom than ordinary private writes because this path writes whole incoming trees.
        AudioStorage.EnsureAvailable(plan.Destination, checked(plan.Bytes + 128L * 1024 * 1024), "stem storage move");
        PrivateOwnedStorage.RequireOrdinaryPath(plan.Destination);
        Directory.CreateDirectory(plan.Destination);
        var prepared = new PreparedStemStorageMove(plan);
        // A cancellation after some folders were promoted reports that count through
        // StemStorageMoveCanceledException. Any other failure is rethrown unchanged. In both cases
        // the prepared move is disposed.
        try { await prepared.CopyAsync(progress, cancellationToken).ConfigureAwait(false); return prepared; }
        catch (OperationCanceledException ex) when (prepared.PromotedFolderCount > 0)
        { prepared.Dispose(); throw new StemStorageMoveCanceledException(prepared.PromotedFolderCount, ex); }
        catch { prepared.Dispose(); throw; }
    }

    /// <summary>Inspects <paramref name="source"/> and prepares the copy of its track folders into <paramref name="destination"/>.</summary>
    public static async Task<PreparedStemStorageMove> MoveAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        // Inspect does synchronous file I/O, so it runs on the thread pool.
        StemStorageMovePlan plan = await Task.Run(() => Inspect(source, destination, cancellationToken), cancellationToken).ConfigureAwait(false);
        return await PrepareAsync(plan, null, cancellationToken).ConfigureAwait(false);
    }

    // Matches migratable track folders, including old short ids and current full fingerprints,
    // while excluding storage root names, support folders, non-track folders and file destinations.
    static readonly Regex TrackFolder = new("^.+-(?:[A-F0-9]{12}|[A-F0-9]{64})$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
}

/*
 * Replaces a set of known settings files in one directory as a journaled transaction that can be
 * rolled back after a crash or a failure. Restore stages each original and each replacement under
 * a .settings-restore folder, writes a hashed plan, moves the replacements into place and then
 * writes a committed marker that holds the plan hash. RecoverOwned reads a leftover folder and
 * either discards it (no plan, or committed) or writes the saved originals back and deletes the
 * files that had none. All work runs under an exclusive lock file, and paths are checked for
 * filesystem links before use. WithRecoveredSettings runs caller code only after that recovery
 * succeeds, and a thread-static set lets nested calls skip the lock they already hold.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

internal sealed class SettingsRestoreTransaction
{
    internal const string TransactionName = ".settings-restore";
    /// <summary>
    /// Disallow makes a plan with unknown JSON properties fail to deserialize, which RecoverOwned
    /// turns into InvalidDataException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 8
    };

    private readonly string _root;
    private readonly Action<string>? _fault;
    /// <summary>
    /// Roots whose lock the current thread holds inside WithRecoveredSettings. The set is per
    /// thread because the lock file is opened with FileShare.None, so a nested Acquire on the same
    /// root would fail as busy.
    /// </summary>
    [ThreadStatic] private static HashSet<string>? _accessRoots;

    public SettingsRestoreTransaction(string directory, Action<string>? fault = null)
    {
        _fault = fault;
        // Normalized once, so every derived path and the thread-static root key use the same
        // absolute form.
        _root = Path.GetFullPath(directory);
    }

    private string Transaction => Path.Combine(_root, TransactionName);

    internal void Restore(IReadOnlyDictionary<string, byte[]> entries, CancellationToken cancellationToken)
    {
        using var _ = Acquire();
        // Settles any transaction left by an earlier run first. Its Cleanup removes the folder, so
        // the staged files below can be created with CreateNew.
        RecoverOwned();
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Transaction);
        Directory.CreateDirectory(Path.Combine(Transaction, "original"));
        Directory.CreateDirectory(Path.Combine(Transaction, "replacement"));
        var journalWritten = false;
        var committed = false;
        try
        {
            var saved = new List<SavedFile>();
            // Only names that are both known and present in entries are staged, in SettingsFiles
            // order; entries under other names are ignored.
            foreach (var name in SettingsBackupService.SettingsFiles.Where(entries.ContainsKey))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = Path.Combine(_root, name);
                RejectLinks(target);
                if (Directory.Exists(target))
                    throw Invalid();
                // A missing target stages no original and records a null hash, which tells
                // rollback to delete the file rather than restore it. An original larger than 8
                // MiB aborts the restore.
                var original = File.Exists(target) ? ReadBounded(target, 8 * 1024 * 1024) : null;
                if (original is not null)
                    WriteDurable(Part("original", name), original);
                WriteDurable(Part("replacement", name), entries[name]);
                saved.Add(new SavedFile(name, original is null ? null : Hash(original)));
                _fault?.Invoke($"staged:{name}");
            }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Plan(1, saved.ToArray()), JsonOptions);
            WriteDurable(Path.Combine(Transaction, "plan.tmp"), bytes);
            WriteDurable(Path.Combine(Transaction, "plan.sha256"), System.Text.Encoding.ASCII.GetBytes(Hash(bytes)));
            // The rename makes plan.json appear complete or not at all. Its presence switches
            // recovery from plain cleanup to rollback, so it must come after the staged files and
            // plan.sha256.
            File.Move(Path.Combine(Transaction, "plan.tmp"), Path.Combine(Transaction, "plan.json"));
            journalWritten = true;
            _fault?.Invoke("journal");
            // From here on, targets are being overwritten, and any failure before the committed
            // marker exists is rolled back from the staged originals.
            foreach (var file in saved)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RejectLinks(_root);
                RejectLinks(Path.Combine(_root, file.Name));
                // Moving the replacement empties its staging path, which rollback later reuses as
                // a temp file.
                File.Move(Part("replacement", file.Name), Path.Combine(_root, file.Name), true);
                _fault?.Invoke($"replaced:{file.Name}");
            }
            cancellationToken.ThrowIfCancellationRequested();
            _fault?.Invoke("before-commit");
            cancellationToken.ThrowIfCancellationRequested();
            // The marker holds the plan hash so that only a marker matching this plan is accepted.
            // It is written as commit.tmp and renamed, so a partly written marker never counts.
            WriteDurable(Path.Combine(Transaction, "commit.tmp"), System.Text.Encoding.ASCII.GetBytes(Hash(bytes)));
            File.Move(Path.Combine(Transaction, "commit.tmp"), Path.Combine(Transaction, "committed"));
            committed = true;
        }
        catch (Exception original)
        {
            // Before the journal exists no target has changed, so the folder is just discarded.
            // After it, rollback restores the originals; if rollback hits an I/O or access error,
            // the recovery files stay and both errors are reported.
            if (journalWritten && !committed)
            {
                try { RecoverOwned(); }
                catch (Exception recovery) when (recovery is IOException or UnauthorizedAccessException)
                { throw new IOException("Settings restore could not roll back. Keep the recovery files and restart after correcting storage permissions or space.", new AggregateException(original, recovery)); }
            }
            else
            {
                if (!journalWritten) TryCleanup();
            }
            throw;
        }
        // A cleanup failure after commit is ignored: the remaining folder has a matching committed
        // marker, so the next RecoverOwned discards it.
        TryCleanup();
    }

    internal void Recover()
    {
        RejectLinks(_root);
        // With no transaction folder, no lock is taken. A plain file with that name is treated as
        // invalid data.
        if (!Directory.Exists(Transaction))
        {
            RejectLinks(Transaction);
            if (File.Exists(Transaction)) throw Invalid();
            return;
        }
        using var _ = Acquire();
        RecoverOwned();
    }

    internal void WithRecoveredSettings(Action action, bool storeAccess = false)
    {
        _accessRoots ??= new(MelbeFen.Core.FileSystemPathComparer.Instance);
        var root = Path.TrimEndingDirectorySeparator(_root);
        // Nested calls for the same root on this thread run the action directly, under the outer
        // call's lock and recovery.
        if (_accessRoots.Contains(root))
        {
            action();
            return;
        }
        using var _ = AcquireRecovered(storeAccess);
        _accessRoots.Add(root);
        // The root is removed in finally, before the using above releases the lock.
        try { action(); } finally { _accessRoots.Remove(root); }
    }

    private FileStream AcquireRecovered(bool storeAccess)
    {
        FileStream? handle = null;
        // The handle is returned so that the caller keeps the lock. On any failure it is disposed
        // so that the lock is not left held.
        try { handle = Acquire(); RecoverOwned(); return handle; }
        catch (Exception exception) { handle?.Dispose(); if (storeAccess && exception is InvalidDataException) throw new IOException("Settings recovery must complete before settings can be used. Keep the .settings-restore folder and contact support before changing recovery files.", exception); throw; }
    }

    private FileStream Acquire()
    {
        RejectLinks(_root);
        Directory.CreateDirectory(_root);
        var lockPath = Path.Combine(_root, ".settings-restore.lock");
        RejectLinks(lockPath);
        // FileShare.None makes the open itself the lock: a second open from another process, or
        // from this one, fails with IOException, which is reported as busy.
        try { return new(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("Settings restore is busy or its lock is unavailable. Close other instances and retry.", exception); }
    }

    private void RecoverOwned()
    {
        RejectLinks(_root);
        RejectLinks(Transaction);
        if (!Directory.Exists(Transaction)) return;
        ValidateLayout();
        var planPath = Path.Combine(Transaction, "plan.json");
        // No plan.json means the run stopped before the journal rename, so no target was changed
        // and the folder is only removed.
        if (!File.Exists(planPath)) { Cleanup(); return; }
        var planBytes = ReadBounded(planPath, 16 * 1024);
        var expectedHashBytes = ReadBounded(Path.Combine(Transaction, "plan.sha256"), 64);
        // Compares against uppercase hex as written by Hash. A plan that does not match its stored
        // hash stops recovery instead of being trusted.
        if (System.Text.Encoding.ASCII.GetString(expectedHashBytes) != Hash(planBytes))
            throw Invalid();
        Plan plan;
        try { plan = JsonSerializer.Deserialize<Plan>(planBytes, JsonOptions) ?? throw Invalid(); }
        catch (JsonException exception) { throw new InvalidDataException("Settings recovery journal is invalid. Preserve the recovery files.", exception); }
        // A valid plan has schema 1, between one and seven files, only known names, no duplicate
        // names (distinct count equals length), and original hashes that are null or 64 uppercase
        // hex characters.
        if (plan.Schema != 1 || plan.Files is null || plan.Files.Length is < 1 or > 7 ||
            plan.Files.Any(file => file is null || !SettingsBackupService.SettingsFiles.Contains(file.Name, StringComparer.Ordinal) ||
            (file.OriginalHash is not null && !ValidHash(file.OriginalHash))) ||
            plan.Files.Select(static file => file.Name).Distinct(StringComparer.Ordinal).Count() != plan.Files.Length)
            throw Invalid();
        var committed = Path.Combine(Transaction, "committed");
        // A matching committed marker means every replacement was moved in, so the transaction
        // counts as done and only its files are removed.
        if (File.Exists(committed))
        {
            if (System.Text.Encoding.ASCII.GetString(ReadBounded(committed, 64)) != Hash(planBytes)) throw Invalid();
            Cleanup();
            return;
        }
        if (!Directory.Exists(Path.Combine(Transaction, "original")) || !Directory.Exists(Path.Combine(Transaction, "replacement")))
            throw Invalid();
        // All originals are read and checked against their hashes before any target is touched, so
        // a bad staged copy stops recovery with no partial rollback.
        var originals = new Dictionary<string, byte[]>();
        foreach (var file in plan.Files)
        {
            RejectLinks(Path.Combine(_root, file.Name));
            if (file.OriginalHash is not null)
            {
                var original = ReadBounded(Part("original", file.Name), 8 * 1024 * 1024);
                if (Hash(original) != file.OriginalHash) throw Invalid();
                originals.Add(file.Name, original);
            }
        }
        foreach (var file in plan.Files)
        {
            _fault?.Invoke($"rollback:{file.Name}");
            RejectLinks(_root);
            var target = Path.Combine(_root, file.Name);
            RejectLinks(target);
            // An original is written to the replacement path and renamed over the target; a
            // leftover replacement is deleted first because WriteDurable uses CreateNew. A file
            // with a null original hash did not exist before and is deleted.
            if (originals.TryGetValue(file.Name, out var original))
            {
                var temp = Part("replacement", file.Name);
                if (File.Exists(temp)) File.Delete(temp);
                WriteDurable(temp, original);
                File.Move(temp, target, true);
            }
            else File.Delete(target);
        }
        Cleanup();
    }

    private string Part(string area, string name) => Path.Combine(Transaction, area, name);

    /// <summary>
    /// Gives 64 uppercase hex characters, the form that plan.sha256 stores and ValidHash accepts.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static bool ValidHash(string value) =>
        value.Length == 64 && value.All(static character => character is >= '0' and <= '9' or >= 'A' and <= 'F');

    private static InvalidDataException Invalid() => new("Settings recovery data is invalid. Preserve the recovery files; settings were not loaded.");

    private static byte[] ReadBounded(string path, int limit)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before allocating, so an oversized file fails without being read.
        // For example, the 16 KiB plan limit rejects a plan.json of 16,385 bytes.
        if (stream.Length > limit) throw Invalid();
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static void WriteDurable(string path, byte[] bytes)
    {
        RejectLinks(path);
        // CreateNew fails if the file already exists, and Flush(true) asks the OS to write the
        // data to disk before a later rename relies on it.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    }

    private static void RejectLinks(string path)
    {
        // Walks from the full path up through each parent to the filesystem root. Components that
        // do not exist yet are skipped, so paths about to be created are checked too.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) is not 0 && !IsSystemAlias(current))
                    throw new InvalidDataException("Settings restore does not follow filesystem links. Use a local application-data directory.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// On macOS, /var, /tmp and /etc are links into /private. They pass only when they resolve to
    /// exactly /private plus the same path, for example /tmp to /private/tmp.
    /// </summary>
    private static bool IsSystemAlias(string path) =>
        OperatingSystem.IsMacOS() && path is "/var" or "/tmp" or "/etc" &&
        new DirectoryInfo(path).ResolveLinkTarget(true)?.FullName == "/private" + path;

    private void ValidateLayout()
    {
        // Any entry other than the two staging folders and the five plan and commit files marks
        // the folder invalid, so recovery never uses or deletes unknown content.
        foreach (var entry in Directory.EnumerateFileSystemEntries(Transaction))
        {
            RejectLinks(entry);
            var name = Path.GetFileName(entry);
            if (name is "original" or "replacement")
            {
                if (!Directory.Exists(entry)) throw Invalid();
                foreach (var child in Directory.EnumerateFileSystemEntries(entry))
                {
                    RejectLinks(child);
                    if (Directory.Exists(child) || !SettingsBackupService.SettingsFiles.Contains(Path.GetFileName(child), StringComparer.Ordinal)) throw Invalid();
                }
                continue;
            }
            if (name is "plan.json" or "plan.sha256" or "plan.tmp" or "committed" or "commit.tmp")
            {
                if (Directory.Exists(entry)) throw Invalid();
                continue;
            }
            throw Invalid();
        }
    }

    private void Cleanup()
    {
        ValidateLayout();
        // plan.json is deleted first, so an interrupted cleanup is later seen as having no journal
        // and is only cleaned again, never rolled back.
        File.Delete(Path.Combine(Transaction, "plan.json"));
        foreach (var area in new[] { "replacement", "original" })
        {
            var directory = Path.Combine(Transaction, area);
            if (Directory.Exists(directory))
            {
                foreach (var name in SettingsBackupService.SettingsFiles) File.Delete(Path.Combine(directory, name));
                // This delete is not recursive. ValidateLayout allowed only known file names in
                // here, and those were deleted above.
                Directory.Delete(directory);
            }
        }
        foreach (var file in new[] { "committed", "commit.tmp", "plan.tmp", "plan.sha256" })
            File.Delete(Path.Combine(Transaction, file));
        Directory.Delete(Transaction);
    }

    /// <summary>
    /// When deletion fails, the folder is left for the next RecoverOwned to discard.
    /// </summary>
    private void TryCleanup() { try { Cleanup(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// A null OriginalHash means the target did not exist before the restore.
    /// </summary>
    internal sealed record SavedFile(string Name, string? OriginalHash);
    internal sealed record Plan(int Schema, SavedFile[] Files);
}

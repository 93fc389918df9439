/*
 * Creates and restores settings backups for one application-data directory, with the archive
 * checks in SettingsArchive. Backup writes a temporary ZIP, reads it back through ReadValidated
 * and only then moves it over the destination. Restore validates the whole archive in memory
 * before passing it to SettingsRestoreTransaction. WithSettingsAccess runs callers' reads or
 * writes of known settings files through the same transaction type for that file's directory.
 */
using System.IO.Compression;

namespace MelbeFen.Pro.Features;

public sealed class SettingsBackupService
{
    /// <summary>
    /// This order sets the order of backup entries, and its length caps how many entries an archive
    /// may hold.
    /// </summary>
    internal static readonly string[] SettingsFiles =
    [
        "desktop-preferences.json",
        "desktop-session.json",
        "keyboard-shortcuts.json",
        "keyboard-shortcut-lists.json",
        "external-controls.json",
        "external-control.json",
        "playlist.json"
    ];

    private readonly string _directory;

    public SettingsBackupService(string applicationDataDirectory)
    {
        // The directory is stored as an absolute path, and a blank argument throws before
        // GetFullPath runs.
        _directory = Path.GetFullPath(
            string.IsNullOrWhiteSpace(applicationDataDirectory)
                ? throw new ArgumentException(
                    "An application-data directory is required.",
                    nameof(applicationDataDirectory))
                : applicationDataDirectory);
    }

    public void Backup(string destination, Action? beforeBackup = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        new SettingsRestoreTransaction(_directory).WithRecoveredSettings(() =>
        {
            // beforeBackup runs inside the same transaction callback, right before the archive is
            // written.
            beforeBackup?.Invoke();
            WriteBackup(destination);
        });
    }

    private void WriteBackup(string destination)
    {
        var target = Path.GetFullPath(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A unique temporary name next to the target keeps a partly written archive from replacing
        // an existing backup.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                foreach (var fileName in SettingsFiles)
                {
                    var source = Path.Combine(_directory, fileName);
                    // Missing settings files are skipped. If none exist, the archive has no
                    // entries, validation throws, and no backup is written.
                    if (File.Exists(source))
                    {
                        archive.CreateEntryFromFile(source, fileName, CompressionLevel.Optimal);
                    }
                }
            }

            _ = SettingsArchive.ReadValidated(temp);
            File.Move(temp, target, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletes it only
            // when a step failed.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public void RecoverInterruptedRestore()
    {
        new SettingsRestoreTransaction(_directory).Recover();
    }

    public static void WithSettingsAccess(string settingsPath, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var file = Path.GetFileName(settingsPath);
        // The ordinal match means a name such as "Playlist.json" is not treated as a settings
        // file, and its action runs directly.
        if (!SettingsFiles.Contains(file, StringComparer.Ordinal))
        {
            action();
            return;
        }

        new SettingsRestoreTransaction(
                Path.GetDirectoryName(Path.GetFullPath(settingsPath))!)
            .WithRecoveredSettings(action, storeAccess: true);
    }

    public static T WithSettingsAccess<T>(string settingsPath, Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var result = default(T);
        // The result is captured through the closure, and an exception from action propagates
        // unchanged.
        WithSettingsAccess(settingsPath, () => { result = action(); });
        return result!;
    }

    public void Restore(
        string source,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        // The whole archive is validated and read into memory before the transaction touches the
        // settings directory.
        var files = SettingsArchive.ReadValidated(Path.GetFullPath(source));
        new SettingsRestoreTransaction(_directory).Restore(files, cancellationToken);
    }
}

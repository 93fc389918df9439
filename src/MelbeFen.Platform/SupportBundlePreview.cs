/*
 * Holds a finished support ZIP in memory, exposes the text of each entry for preview, and writes
 * the bytes to disk on request. Saving writes a uniquely named temporary file beside the
 * destination, flushes it to disk, checks the destination again, then moves the file over it.
 */
using System.IO;
using System.IO.Compression;

namespace MelbeFen.Platform;

// Immutable UTF-8 text only. Opening a preview never writes the ZIP to a
// selected destination.
public sealed record SupportBundleEntry(string Name, string Contents);

public sealed class SupportBundlePreview
{
    private readonly byte[] _contents;

    /// <summary>
    /// Every entry is read here, so a malformed archive throws during construction; StreamReader
    /// decodes the text as UTF-8 by default.
    /// </summary>
    internal SupportBundlePreview(byte[] contents)
    {
        _contents = contents;

        using var archive = new ZipArchive(new MemoryStream(contents), ZipArchiveMode.Read);
        Entries = Array.AsReadOnly(archive.Entries.Select(entry =>
        {
            using var reader = new StreamReader(entry.Open());
            return new SupportBundleEntry(entry.FullName, reader.ReadToEnd());
        }).ToArray());
    }

    public IReadOnlyList<SupportBundleEntry> Entries { get; }
    public long Bytes => _contents.Length;

    /// <summary>
    /// Runs the synchronous save on the thread pool, so its exceptions surface through the returned
    /// task.
    /// </summary>
    public Task SaveAsync(string destinationPath) =>
        Task.Run(() => Save(destinationPath));

    public void Save(string destinationPath)
    {
        Save(destinationPath, null);
    }

    internal void Save(string destinationPath, Action? beforePermissions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var destination = Path.GetFullPath(destinationPath);
        PrivateDiagnosticStorage.RequireOrdinaryPath(destination);
        var directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, $".CytaZa-support-{Guid.NewGuid():N}.tmp");
        var created = false;

        try
        {
            using (var file = PrivateDiagnosticStorage.OpenFile(
                temporary, FileMode.CreateNew, FileShare.None, beforePermissions))
            {
                created = true;
                file.Write(_contents);
                file.Flush(true);
            }

            // The destination is checked again just before the move, not only before the write.
            PrivateDiagnosticStorage.RequireOrdinaryPath(destination);
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // created turns true only after OpenFile succeeds, so a failed CreateNew never deletes
            // a file this call did not make, and after a successful move there is nothing left to
            // delete.
            if (created && File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}

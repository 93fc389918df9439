using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

/// <summary>
/// Binds a stem or recording folder to the source track it was made for (the non-Windows layout):
/// each folder carries a small identity file naming its source, so a folder is never reused for another track.
/// </summary>
public static class TrackStorageIdentity
{
    public const string BindingFileName = ".track-identity.json";
    private const int SchemaVersion = 1;
    private const int MaximumBindingBytes = 64 * 1024;

    private sealed record Binding(int SchemaVersion, string SourcePath);

    /// <summary>A stable, collision-safe folder under the storage root: the track name and the SHA-256 of its full path.</summary>
    public static string DirectoryFor(string sourcePath, string customRoot)
    {
        // A null, empty or whitespace custom root falls back to the default stem storage path.
        var root = string.IsNullOrWhiteSpace(customRoot) ? PreferenceDefaults.StemStoragePath : customRoot;
        var fullPath = Path.GetFullPath(sourcePath);
        // Hashing the full path gives two tracks with the same file name in different folders
        // different storage folders; the digest is 64 uppercase hex characters.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath)));
        // Characters not allowed in a file name become '_', so the track name can never add a path
        // separator or an invalid name.
        var invalid = Path.GetInvalidFileNameChars();
        var fileName = new string(Path.GetFileNameWithoutExtension(fullPath)
            .Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        // The root is resolved here, so a relative custom root is fixed against the current
        // directory at call time.
        return Path.Combine(Path.GetFullPath(root), $"{fileName}-{digest}");
    }

    public static bool HasBinding(string directory) => File.Exists(Path.Combine(directory, BindingFileName));

    /// <summary>
    /// A missing source is allowed, so a folder stays bound to its track after the track is moved
    /// or deleted.
    /// </summary>
    public static bool Matches(string directory, string sourcePath) =>
        BoundSource(directory, true) is { } bound && FileSystemPathComparer.SameLocation(bound, sourcePath);

    /// <summary>Creates the private folder and binds it to the source, or proves an existing binding names the same source.</summary>
    public static void Initialize(string directory, string sourcePath)
    {
        PrivateOwnedStorage.EnsureDirectory(directory);
        var bindingPath = Path.Combine(directory, BindingFileName);
        if (!File.Exists(bindingPath))
        {
            // The full path is stored because BoundSource rejects any path that is not fully
            // qualified.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Binding(SchemaVersion, Path.GetFullPath(sourcePath)));
            try
            {
                // CreateNew never replaces an existing binding; a writer that loses a race gets an
                // IOException instead.
                using var stream = PrivateOwnedStorage.OpenFile(bindingPath, FileMode.CreateNew);
                stream.Write(bytes);
                stream.Flush(true);
            }
            catch (IOException) when (File.Exists(bindingPath))
            {
                // Another writer bound the folder first; the check below decides whether it is ours.
            }
        }
        // This runs in every case, so a folder already bound to another source throws here rather
        // than being reused.
        RequireMatch(directory, sourcePath);
    }

    public static void RequireMatch(string directory, string sourcePath)
    {
        if (!Matches(directory, sourcePath))
            throw new IOException("This storage folder belongs to another track. Existing files were retained.");
    }

    /// <summary>The source a folder is bound to, or null when it has no readable binding
    /// (or, unless <paramref name="allowMissingSource"/>, when that source no longer exists).</summary>
    public static string? BoundSource(string directory, bool allowMissingSource)
    {
        var bindingPath = Path.Combine(directory, BindingFileName);
        try
        {
            PrivateOwnedStorage.RequireOrdinaryPath(bindingPath);
            if (!File.Exists(bindingPath)) return null;
            using var stream = new FileStream(bindingPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // An empty file or one over 64 KiB counts as unbound, which also caps how much is
            // read.
            if (stream.Length is <= 0 or > MaximumBindingBytes) return null;
            var binding = JsonSerializer.Deserialize<Binding>(stream);
            // Only schema version 1 with a fully qualified source path is accepted; a relative
            // path would depend on the current directory.
            if (binding is not { SchemaVersion: SchemaVersion } || string.IsNullOrWhiteSpace(binding.SourcePath) ||
                !Path.IsPathFullyQualified(binding.SourcePath))
                return null;
            return allowMissingSource || File.Exists(binding.SourcePath) ? binding.SourcePath : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a recording's metadata if the folder holds a take of this source. A folder about to be written
    /// (<paramref name="readOnly"/> false) must carry this track's binding; a read-only look also accepts an
    /// unbound older folder whose metadata names the source. A proven transaction also requires both audio
    /// files to be complete WAV files.
    /// </summary>
    public static RecordingTakeMetadata? ReadRecording(string directory, string sourcePath, bool readOnly = true,
        bool requireProvenTransaction = false)
    {
        // A bound folder must name this source; an unbound folder is accepted only for a read-only
        // look.
        if (HasBinding(directory) ? !Matches(directory, sourcePath) : !readOnly) return null;
        var metadata = RecordingTakeService.ReadMetadata(Path.Combine(directory, RecordingStorage.MetadataFileName));
        // The metadata must name the same source even when the binding matches.
        if (metadata is null || !FileSystemPathComparer.SameLocation(metadata.SourcePath, sourcePath)) return null;
        if (requireProvenTransaction &&
            (!RecordingTakeService.IsCompleteWave(Path.Combine(directory, metadata.MasterFile)) ||
             !RecordingTakeService.IsCompleteWave(Path.Combine(directory, metadata.SynchronizedFile))))
            return null;
        return metadata;
    }

    /// <summary>Copies a file beside its final name and publishes it without replacing anything; the source is retained.</summary>
    public static void CopyRetainedFile(string source, string destination)
    {
        PrivateOwnedStorage.RequireOrdinaryPath(source);
        PrivateOwnedStorage.RequireOrdinaryPath(destination);
        // The staged name is unique per call and sits beside the destination, so the final move
        // stays on one volume.
        var staged = $"{destination}.{Guid.NewGuid():N}.copy";
        try
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = PrivateOwnedStorage.OpenFile(staged, FileMode.CreateNew))
            {
                input.CopyTo(output);
                output.Flush(true);
                if (output.Length != input.Length)
                    throw new IOException("A file changed while it was copied. The original was retained.");
            }
            // overwrite is false, so an existing destination makes this throw; the finally block
            // then removes the staged copy.
            File.Move(staged, destination, false);
        }
        finally
        {
            // After a successful move the staged file no longer exists, so only a failed copy
            // leaves something to delete.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }
}

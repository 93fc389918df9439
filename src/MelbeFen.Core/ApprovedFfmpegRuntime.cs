/*
 * Checks the FFmpeg runtime bundled beside the application before it is used, and returns a lease
 * that keeps read handles open on the checked files. The public Open picks a runtime identifier
 * from the OS and process architecture. The internal Open then requires the ffmpeg folder to hold
 * exactly the expected files plus a manifest. It parses the manifest, rejecting duplicate keys,
 * and checks each file against a size budget and the manifest's SHA-256. OpenForExecution also
 * requires the caller's path to equal the lease's executable. Failures surface as
 * NativeRuntimeIntegrityException, after any handles opened so far are disposed.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeFen.Core;

public static class ApprovedFfmpegRuntime {
    public const string ManifestName = "runtime-manifest.json";
    public const string Version = "8.1.3";
    /// <summary>
    /// Upper bound on the manifest size, 32 KiB; it also keeps the int cast when the manifest is
    /// read in range.
    /// </summary>
    const int MaximumManifestBytes = 32 * 1024;
    /// <summary>
    /// Applies to the sum of all listed files, not to each one: 128 MiB in total.
    /// </summary>
    const long MaximumNativeBytes = 128L * 1024L * 1024L;
    /// <summary>
    /// The first entry must be the executable, because the lease's ExecutablePath is built from
    /// expected[0].
    /// </summary>
    static readonly string[] WindowsFiles = [
        "ffmpeg.exe", "avcodec-62.dll", "avfilter-11.dll", "avformat-62.dll", "avutil-60.dll",
        "swresample-6.dll", "libmp3lame-0.dll", "libogg-0.dll", "libvorbis-0.dll", "libvorbisenc-2.dll"
    ];
    /// <summary>
    /// Disallow makes an unknown manifest property fail deserialization, which the catch turns into
    /// an integrity exception.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { MaxDepth = 8, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    public static bool DevelopmentOverridesEnabled => false;

    public static ApprovedFfmpegLease Open() {
        // Only these four OS and architecture pairs are supported; any other gives null and is
        // rejected below.
        var runtimeIdentifier = OperatingSystem.IsWindows() && RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "win-x64"
            : OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64"
            : OperatingSystem.IsLinux() && RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "linux-x64"
            : OperatingSystem.IsLinux() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "linux-arm64"
            : null;
        if (runtimeIdentifier == null) throw new NativeRuntimeIntegrityException();
        return Open(AppContext.BaseDirectory, runtimeIdentifier);
    }

    public static ApprovedFfmpegLease OpenForExecution(string executablePath) {
        var lease = Open();
        try {
            // A relative path is refused before GetFullPath, so it is never resolved against the
            // current directory; Windows compares paths without regard to case.
            if (!Path.IsPathFullyQualified(executablePath) || !string.Equals(Path.GetFullPath(executablePath), lease.ExecutablePath,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) {
                throw new NativeRuntimeIntegrityException();
            }
            return lease;
        } catch {
            lease.Dispose();
            throw new NativeRuntimeIntegrityException();
        }
    }

    internal static ApprovedFfmpegLease Open(string applicationDirectory, string runtimeIdentifier) {
        var handles = new List<FileStream>();
        try {
            string[] expected = runtimeIdentifier switch { "win-x64" => WindowsFiles, "osx-arm64" or "linux-x64" or "linux-arm64" => ["ffmpeg"], _ => throw new NativeRuntimeIntegrityException() };
            var application = Path.GetFullPath(applicationDirectory);
            var directory = Path.Combine(application, "ffmpeg");
            // Both the application folder and the ffmpeg folder must be real directories, not
            // reparse points.
            RequireOrdinary(application, true); RequireOrdinary(directory, true);
            var allowed = expected.Append(ManifestName).ToHashSet(StringComparer.Ordinal);
            // Enumeration stops one entry past the allowed count, which is enough to spot extras.
            // On Windows 11 names are allowed, so at most 12 entries are read and any count other
            // than 11 fails. Subdirectories count as entries.
            var entries = Directory.EnumerateFileSystemEntries(directory).Take(allowed.Count + 1).ToArray();
            if (entries.Length != allowed.Count || entries.Any(path => !allowed.Contains(Path.GetFileName(path)))) throw new NativeRuntimeIntegrityException();
            var manifestStream = OpenFile(Path.Combine(directory, ManifestName), handles);
            if (manifestStream.Length <= 0 || manifestStream.Length > MaximumManifestBytes) throw new NativeRuntimeIntegrityException();
            // The cast is safe because the length was just bounded to 32 KiB.
            var bytes = new byte[(int)manifestStream.Length]; manifestStream.ReadExactly(bytes);
            // A UTF-8 byte order mark is skipped for parsing only; the manifest hash on the return
            // line still covers the raw bytes.
            var json = bytes.AsMemory(); if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf) json = json[3..];
            // A separate document pass rejects repeated property names at any depth, which typed
            // deserialization alone does not reject.
            using (var duplicateCheck = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 })) RequireUniqueProperties(duplicateCheck.RootElement);
            var manifest = JsonSerializer.Deserialize<Manifest>(json.Span, JsonOptions);
            // Each entry needs a name from the expected list and a 64-character hex SHA-256.
            if (manifest == null || manifest.SchemaVersion != 1 || manifest.RuntimeIdentifier != runtimeIdentifier || manifest.FfmpegVersion != Version
                || manifest.Files == null || manifest.Files.Length != expected.Length || manifest.Files.Any(file => file == null || file.Name == null || !expected.Contains(file.Name, StringComparer.Ordinal) || file.Sha256 == null || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                || manifest.Files.Select(file => file.Name).Distinct(StringComparer.Ordinal).Count() != expected.Length) throw new NativeRuntimeIntegrityException();
            var files = new List<NativeRuntimeFile>(); long total = 0;
            foreach (var file in manifest.Files) {
                var stream = OpenFile(Path.Combine(directory, file.Name), handles);
                // The running total includes this file before the limit check, and checked
                // arithmetic throws on overflow instead of wrapping.
                total = checked(total + stream.Length);
                if (stream.Length <= 0 || total > MaximumNativeBytes) throw new NativeRuntimeIntegrityException();
                var hash = Convert.ToHexString(SHA256.HashData(stream));
                // ToHexString yields uppercase, so the comparison ignores case to accept a
                // lowercase manifest.
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new NativeRuntimeIntegrityException();
                files.Add(new NativeRuntimeFile(file.Name, stream.Length, hash));
            }
            // Ownership of every open handle, the manifest's included, passes to the lease.
            return new ApprovedFfmpegLease(Path.Combine(directory, expected[0]), Convert.ToHexString(SHA256.HashData(bytes)), [.. files], handles, false);
        } catch { foreach (var handle in handles) handle.Dispose(); throw new NativeRuntimeIntegrityException(); }
    }

    static FileStream OpenFile(string path, List<FileStream> handles) {
        RequireOrdinary(path, false);
        // FileShare.Read denies other writers while this handle stays open, so the hashed bytes
        // cannot be replaced during the lease.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        handles.Add(stream); return stream;
    }
    static void RequireOrdinary(string path, bool directory) {
        var attributes = File.GetAttributes(path);
        // Rejects reparse points such as symlinks, and any entry whose directory flag differs from
        // the requested kind.
        if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) != 0 != directory) throw new NativeRuntimeIntegrityException();
    }
    /// <summary>
    /// Walks objects and arrays recursively; depth stays bounded by the parse's MaxDepth of 8.
    /// </summary>
    static void RequireUniqueProperties(JsonElement value) {
        if (value.ValueKind == JsonValueKind.Object) {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject()) {
                if (!names.Add(property.Name)) throw new NativeRuntimeIntegrityException();
                RequireUniqueProperties(property.Value);
            }
        } else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) RequireUniqueProperties(item);
    }
    sealed record Manifest(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("runtimeIdentifier")] string RuntimeIdentifier,
        [property: JsonPropertyName("ffmpegVersion")] string FfmpegVersion,
        [property: JsonPropertyName("files")] ManifestFile[] Files);
    sealed record ManifestFile([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("sha256")] string Sha256);
}

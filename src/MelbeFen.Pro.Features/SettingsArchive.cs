/*
 * Reads a settings backup ZIP and hands back its entries' bytes, keyed by file name, after
 * checking the archive against fixed size, count, ratio and structure limits. ReadValidated first
 * caps the file size, then ValidateDirectoryBounds checks the ZIP trailer and rewinds the stream
 * before ZipArchive parses it, and then each entry is checked, fully read and passed to
 * ValidateJson. The remaining helpers check deserialized settings objects, keyboard mappings and
 * raw JSON elements recursively. Every rejection throws the same InvalidDataException from
 * Invalid.
 */
using System.IO.Compression;
using System.Reflection;

namespace MelbeFen.Pro.Features;

internal static partial class SettingsArchive
{
    /// <summary>
    /// Limits in bytes: 32 MiB for the archive file, 8 MiB for one decompressed entry, and 24 MiB
    /// for all entries together.
    /// </summary>
    internal const long MaximumArchiveBytes = 32L * 1024 * 1024;
    internal const int MaximumEntryBytes = 8 * 1024 * 1024;
    internal const long MaximumTotalBytes = 24L * 1024 * 1024;
    /// <summary>
    /// Highest allowed ratio of decompressed to compressed size for one entry.
    /// </summary>
    internal const int MaximumCompressionRatio = 256;

    /// <summary>
    /// Throws InvalidDataException on any breach, so a caller gets either every entry validated or
    /// nothing.
    /// </summary>
    internal static Dictionary<string, byte[]> ReadValidated(string source)
    {
        using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumArchiveBytes)
        {
            throw Invalid();
        }

        ValidateDirectoryBounds(stream);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // An archive must hold at least one entry and no more entries than there are known
        // settings file names.
        if (archive.Entries.Count == 0 ||
            archive.Entries.Count > SettingsBackupService.SettingsFiles.Length)
        {
            throw Invalid();
        }

        var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            // Names must match a known settings file exactly, and a repeated name is rejected.
            // Both sizes must be positive. A 1,000,000-byte entry stored in 3,000 bytes has a
            // ratio of about 333, which is over 256 and is rejected. Entries whose attribute bits
            // hit 0x410, or whose upper type field is neither 0 nor 0x8000, are also refused.
            if (!SettingsBackupService.SettingsFiles.Contains(entry.FullName, StringComparer.Ordinal) ||
                result.ContainsKey(entry.FullName) ||
                entry.Length <= 0 ||
                entry.Length > MaximumEntryBytes ||
                entry.CompressedLength <= 0 ||
                (double)entry.Length / entry.CompressedLength > MaximumCompressionRatio ||
                (entry.ExternalAttributes & 0x410) != 0 ||
                (((entry.ExternalAttributes >> 16) & 0xF000) is not (0 or 0x8000)))
            {
                throw Invalid();
            }

            // checked makes an overflow throw instead of wrapping. The running total matters
            // because seven entries of 8 MiB each would pass the per-entry limit yet exceed 24
            // MiB.
            total = checked(total + entry.Length);
            if (total > MaximumTotalBytes)
            {
                throw Invalid();
            }

            var bytes = new byte[(int)entry.Length];
            using (var entryStream = entry.Open())
            {
                // ReadExactly throws EndOfStreamException if the data ends before the declared
                // length. A further byte after that means the real data is longer than declared,
                // and it is rejected.
                entryStream.ReadExactly(bytes);
                if (entryStream.ReadByte() != -1)
                {
                    throw Invalid();
                }
            }

            ValidateJson(entry.FullName, bytes);
            result.Add(entry.FullName, bytes);
        }

        return result;
    }

    /// <summary>
    /// Searches the last bytes of the file for the ZIP end-of-central-directory record. The record
    /// must end exactly at the end of the file, its central directory must sit directly in front of
    /// it, and the stream is rewound to 0 on success.
    /// </summary>
    private static void ValidateDirectoryBounds(FileStream stream)
    {
        // The record is 22 bytes plus a comment of at most 65,535 bytes. A 100-byte file is read
        // whole, while larger files read only the final 65,557 bytes.
        var tailLength = (int)Math.Min(stream.Length, 22L + ushort.MaxValue);
        var tail = new byte[tailLength];
        stream.Position = stream.Length - tail.Length;
        stream.ReadExactly(tail);
        // Scanning runs backwards from the last place a 22-byte record fits, and a candidate is
        // taken only if its comment length reaches exactly to the end of the file.
        for (var offset = tail.Length - 22; offset >= 0; offset--)
        {
            var record = tail.AsSpan(offset);
            if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record) != 0x06054B50 ||
                offset + 22 + System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record[20..]) != tail.Length)
            {
                continue;
            }

            var entryCount = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
            var directorySize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
            var directoryOffset = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);
            const int MaximumCentralDirectoryBytes = 8192;
            // Both disk-number fields must be zero, and the per-disk and total entry counts must
            // agree. The count must be 1 to the number of settings files, and the directory must
            // be at most 8192 bytes and end where the record begins.
            if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record[4..]) != 0 ||
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record[8..]) != entryCount ||
                entryCount == 0 ||
                entryCount > SettingsBackupService.SettingsFiles.Length ||
                directorySize > MaximumCentralDirectoryBytes ||
                (long)directoryOffset + directorySize != stream.Length - tail.Length + offset)
            {
                throw Invalid();
            }

            stream.Position = 0;
            return;
        }

        // No matching record means the file is not accepted as a ZIP.
        throw Invalid();
    }

    private static void ValidatePath(string path) => Path.GetFullPath(path);

    /// <summary>
    /// Keys are compared case-insensitively, so "Foo" and "foo" in one dictionary are rejected.
    /// Each key is cast to string, and only values that are themselves dictionaries are searched
    /// further.
    /// </summary>
    private static void ValidateControlDictionary(System.Collections.IDictionary dictionary)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry pair in dictionary)
        {
            if (!keys.Add((string)pair.Key))
            {
                throw Invalid();
            }

            if (pair.Value is System.Collections.IDictionary nested)
            {
                ValidateControlDictionary(nested);
            }
        }
    }

    /// <summary>
    /// Limits nesting to 32 levels and makes JSON members with no matching property an error.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        MaxDepth = 32,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Walks a deserialized object graph, with one nullability context shared across the whole
    /// recursion.
    /// </summary>
    private static void ValidateObjectGraph(
        object value,
        System.Reflection.NullabilityInfoContext? nullability = null)
    {
        // Strings return early because a string is also IEnumerable and would otherwise be walked
        // character by character.
        if (value is string)
        {
            return;
        }

        nullability ??= new System.Reflection.NullabilityInfoContext();
        // Input ranges must lie within 0 to 127 with the minimum not above the maximum and the
        // center inside the range. For example, minimum 10, maximum 100 and center 5 is rejected.
        if (value is ContinuousControlBinding binding &&
            (binding.InputMinimum > binding.InputMaximum ||
             binding.InputMinimum < 0 ||
             binding.InputMaximum > 127 ||
             binding.InputCenter < binding.InputMinimum ||
             binding.InputCenter > binding.InputMaximum) ||
            value is LaneContinuousControlBinding laneBinding &&
            (laneBinding.InputMinimum > laneBinding.InputMaximum ||
             laneBinding.InputMinimum < 0 ||
             laneBinding.InputMaximum > 127 ||
             laneBinding.InputCenter < laneBinding.InputMinimum ||
             laneBinding.InputCenter > laneBinding.InputMaximum))
        {
            throw Invalid();
        }

        // Null dictionary values and null list items are rejected.
        if (value is System.Collections.IDictionary dictionary)
        {
            foreach (System.Collections.DictionaryEntry pair in dictionary)
            {
                if (pair.Value is null)
                {
                    throw Invalid();
                }

                ValidateObjectGraph(pair.Value, nullability);
            }

            return;
        }

        if (value is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (item is null)
                {
                    throw Invalid();
                }

                ValidateObjectGraph(item, nullability);
            }

            return;
        }

        var type = value.GetType();
        // Only types in namespaces starting with "MelbeFen." have their properties walked. Other
        // non-collection values end here.
        if (type.Namespace?.StartsWith("MelbeFen.", StringComparison.Ordinal) != true)
        {
            return;
        }

        foreach (var property in type.GetProperties(
                     System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            if (!property.CanRead ||
                property.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is not null)
            {
                continue;
            }

            var child = property.GetValue(value);
            if (child is null)
            {
                // A null property is rejected only when its nullability annotation reads as
                // not-null.
                if (nullability.Create(property).ReadState ==
                    System.Reflection.NullabilityState.NotNull)
                {
                    throw Invalid();
                }

                continue;
            }

            ValidateObjectGraph(child, nullability);
        }
    }

    private static void ValidateMappings(
        IReadOnlyDictionary<MelbeFen.Core.KeyboardAction, IReadOnlyList<MelbeFen.Core.KeyboardGesture>>? mappings)
    {
        // Every action must be a defined enum value with a non-null list of at most two gestures,
        // each with a non-blank Key. WithOverrides is then called and its result discarded, so
        // anything it throws for these overrides propagates.
        if (mappings is null ||
            mappings.Any(pair =>
                !Enum.IsDefined(pair.Key) ||
                pair.Value is null ||
                pair.Value.Count > 2 ||
                pair.Value.Any(gesture =>
                    string.IsNullOrWhiteSpace(gesture.Key))))
        {
            throw Invalid();
        }

        _ = MelbeFen.Core.KeyboardMapping.WithOverrides(mappings);
    }

    /// <summary>
    /// Parsed JSON can keep repeated property names, so each object is checked with ordinal names
    /// ("a" and "A" may both appear), recursing through objects and arrays.
    /// </summary>
    private static void RejectDuplicateProperties(System.Text.Json.JsonElement element)
    {
        if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw Invalid();
                }

                RejectDuplicateProperties(property.Value);
            }

            return;
        }

        if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                RejectDuplicateProperties(item);
            }
        }
    }

    private static InvalidDataException Invalid() =>
        new("Settings backup is unsupported or exceeds safe archive limits.");
}

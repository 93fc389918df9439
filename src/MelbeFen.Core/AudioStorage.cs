/*
 * Guards audio writes against a full disk. EnsureAvailable compares a required byte count, such as
 * one from PcmBytes, with the volume's free space. When there is too little, it throws an
 * IOException carrying the platform's disk-full code, so IsDiskFull recognizes it just like a real
 * write failure. When free space is unknown, the write is allowed to proceed.
 */
namespace MelbeFen.Core;

/// <summary>Free-space checks made before audio is written, and recognition of a full disk.</summary>
public static class AudioStorage
{
    // ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL as HRESULT on Windows; ENOSPC (28 on Linux and macOS) elsewhere.
    const int WindowsDiskFull = unchecked((int)0x80070070), WindowsHandleDiskFull = unchecked((int)0x80070027), PosixNoSpace = 28;

    public static void EnsureAvailable(string directory, long bytes, string purpose, Func<string, long?>? availableBytes = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        // A supplied lookup replaces the real volume query; a null result means unknown and never
        // fails the check.
        var available = (availableBytes ?? AvailableBytes)(directory);
        // Having exactly the required number of bytes free passes.
        if (available is { } free && free < bytes)
            throw new IOException(FullMessage(purpose), OperatingSystem.IsWindows() ? WindowsDiskFull : PosixNoSpace);
    }

    /// <summary>Free bytes on the volume that holds the directory (or its nearest existing parent); null when unknown.</summary>
    public static long? AvailableBytes(string directory)
    {
        try
        {
            // Climbs from the full path through its parents until one exists, so /data/new/sub
            // with only /data present measures the volume of /data; the root's parent is null,
            // which ends the loop.
            for (var item = Path.GetFullPath(directory); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                if (Directory.Exists(item)) return new DriveInfo(item).AvailableFreeSpace;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
        // Null also covers a path with no existing ancestor and a lookup that threw one of the
        // caught exceptions.
        return null;
    }

    public static long PcmBytes(TimeSpan duration, int sampleRate, int bytesPerFrame, int tracks)
    {
        if (duration < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytesPerFrame);
        ArgumentOutOfRangeException.ThrowIfNegative(tracks);
        // Partial frames round up: 2.5 s at 44100 Hz, 4 bytes per frame and 2 tracks gives 110250
        // × 4 × 2 = 882000 bytes; overflow throws instead of wrapping, and zero tracks gives 0.
        return checked((long)Math.Ceiling(duration.TotalSeconds * sampleRate) * bytesPerFrame * tracks);
    }

    public static bool IsDiskFull(Exception exception)
    {
        for (Exception? item = exception; item is not null; item = item.InnerException)
        {
            if (item is IOException && item.HResult is WindowsDiskFull or WindowsHandleDiskFull
                || item is IOException && !OperatingSystem.IsWindows() && item.HResult == PosixNoSpace)
                return true;
            // InnerException follows only a single chain, so every inner exception of an aggregate
            // is searched as well.
            if (item is AggregateException aggregate && aggregate.InnerExceptions.Any(IsDiskFull)) return true;
        }
        return false;
    }

    public static string FullMessage(string purpose) =>
        $"Not enough free disk space for {purpose}. Free some space on the drive and try again.";
}

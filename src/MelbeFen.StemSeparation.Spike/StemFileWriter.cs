/*
 * Writes one stereo stem file atomically: the audio goes to a hidden, uniquely named .partial file
 * in the target folder, is flushed to disk, and is then renamed over the final path. WAV output is
 * built here from a 58-byte IEEE-float header plus interleaved little-endian samples. FLAC and MP3
 * stream the same interleaved bytes into an FFmpeg child's standard input. If a stopped child does
 * not confirm its exit, the partial file is left in place and a dedicated exception reports it.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using MelbeFen.Core;

namespace MelbeFen.StemSeparation.Spike;

/// <summary>An FFmpeg child was stopped but its exit could not be confirmed; files it may still write must be kept.</summary>
public sealed class StemNativeExitUnconfirmedException(string message) : Exception(message);

/// <summary>Writes one stereo stem: WAV (32-bit float) directly, FLAC and MP3 through the approved FFmpeg.</summary>
public static class StemFileWriter
{
    /// <summary>
    /// Each block holds 65,536 frames × 2 channels × 4 bytes = 524,288 bytes, and cancellation is
    /// checked once per block.
    /// </summary>
    private const int BlockFrames = 65_536;
    private static readonly TimeSpan ExitConfirmation = TimeSpan.FromSeconds(10);

    /// <summary>Writes beside <paramref name="path"/> and moves the finished, flushed file into place.</summary>
    public static async Task WriteAtomicAsync(string path, float[] left, float[] right, int sampleRate,
        StemFileFormat format, string? ffmpegPath, CancellationToken cancellationToken)
    {
        if (left.Length != right.Length) throw new ArgumentException("Stem channels must have the same length.", nameof(right));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        if (!Enum.IsDefined(format)) throw new ArgumentOutOfRangeException(nameof(format));
        if (format != StemFileFormat.Wav && ffmpegPath is null)
            throw new ArgumentNullException(nameof(ffmpegPath), "FFmpeg is required for compressed stems.");
        path = Path.GetFullPath(path);
        // Keeping the temporary file in the destination's own folder makes the final File.Move a
        // rename within one directory; the GUID keeps concurrent writers from colliding.
        string temporary = Path.Combine(Path.GetDirectoryName(path)!,
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            if (format == StemFileFormat.Wav)
            {
                await using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, true);
                await stream.WriteAsync(WavHeader(left.Length, sampleRate), cancellationToken);
                await WriteInterleavedAsync(stream, left, right, cancellationToken);
                stream.Flush(true);
            }
            else
            {
                await EncodeAsync(ffmpegPath!, temporary, left, right, sampleRate, format, cancellationToken);
                // Reopening the encoder's output lets the code reject an empty file and call
                // Flush(true), so the encoded data reaches disk before the rename.
                using var written = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                if (written.Length == 0) throw new InvalidDataException("FFmpeg wrote an empty stem file.");
                written.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        catch (StemNativeExitUnconfirmedException)
        {
            // A live encoder may still own the temporary file.
            throw;
        }
        catch
        {
            // Cleanup failures are ignored so the caller sees the original exception, not a delete
            // error.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private static byte[] WavHeader(int frames, int sampleRate)
    {
        const int channels = 2, bytesPerSample = sizeof(float);
        // The size is computed in long and checked: 1,000,000 frames give 8,000,000 data bytes,
        // while a count whose byte size exceeds uint.MaxValue throws OverflowException instead of
        // writing a wrapped size.
        uint dataBytes = checked((uint)(frames * (long)channels * bytesPerSample));
        var header = new byte[58];
        var span = header.AsSpan();
        "RIFF"u8.CopyTo(span);
        // The RIFF size is the file length minus 8: the 58-byte header holds 50 bytes after this
        // field, plus the sample data.
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], checked(dataBytes + 50));
        "WAVE"u8.CopyTo(span[8..]);
        "fmt "u8.CopyTo(span[12..]);
        // The 18-byte fmt chunk includes the cbSize field written at offset 36. The fact chunk
        // that follows holds the frame count, as non-PCM WAV files carry.
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 18);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 3); // WAVE_FORMAT_IEEE_FLOAT
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], channels);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], sampleRate * channels * bytesPerSample);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], channels * bytesPerSample);
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], bytesPerSample * 8);
        BinaryPrimitives.WriteInt16LittleEndian(span[36..], 0);
        "fact"u8.CopyTo(span[38..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[42..], 4);
        BinaryPrimitives.WriteInt32LittleEndian(span[46..], frames);
        "data"u8.CopyTo(span[50..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[54..], dataBytes);
        return header;
    }

    private static async Task WriteInterleavedAsync(Stream stream, float[] left, float[] right, CancellationToken cancellationToken)
    {
        var block = new byte[BlockFrames * 2 * sizeof(float)];
        // Empty channels skip the loop, so a WAV gets only its header; 100,000 frames are sent as
        // blocks of 65,536 and 34,464 frames.
        for (int start = 0; start < left.Length; start += BlockFrames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int count = FillBlock(block, left, right, start);
            await stream.WriteAsync(block.AsMemory(0, count * 2 * sizeof(float)), cancellationToken);
        }
    }

    private static int FillBlock(byte[] block, float[] left, float[] right, int start)
    {
        // The last block may be shorter, and only count × 8 bytes of the reused buffer are
        // written.
        int count = Math.Min(BlockFrames, left.Length - start);
        var span = block.AsSpan();
        for (int i = 0; i < count; i++)
        {
            // Frame i occupies bytes 8i to 8i+7, left then right, matching both the WAV data
            // layout and FFmpeg's f32le input.
            BinaryPrimitives.WriteSingleLittleEndian(span[(8 * i)..], left[start + i]);
            BinaryPrimitives.WriteSingleLittleEndian(span[(8 * i + 4)..], right[start + i]);
        }
        return count;
    }

    private static async Task EncodeAsync(string ffmpegPath, string destination, float[] left, float[] right,
        int sampleRate, StemFileFormat format, CancellationToken cancellationToken)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardError = true
        };
        // FLAC stores the float input as 32-bit integer samples; MP3 is encoded at 320 kbit/s.
        string[] codec = format == StemFileFormat.Flac
            ? ["-c:a", "flac", "-sample_fmt", "s32", "-f", "flac"]
            : ["-c:a", "libmp3lame", "-b:a", "320k", "-f", "mp3"];
        foreach (var argument in (string[])["-hide_banner", "-loglevel", "error", "-nostdin", "-f", "f32le",
            "-ar", sampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture), "-ac", "2", "-i", "pipe:0",
            .. codec, "-y", destination])
            process.StartInfo.ArgumentList.Add(argument);
        process.Start();
        // Standard error is drained from the start so FFmpeg cannot stall on a full error pipe
        // while input is still being written. It ignores the token so the message is still
        // collected after a cancellation.
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            try
            {
                await WriteInterleavedAsync(process.StandardInput.BaseStream, left, right, cancellationToken);
                process.StandardInput.Close();
            }
            catch (IOException) when (!cancellationToken.IsCancellationRequested)
            {
                // FFmpeg closed its input early; its own message below says why.
            }
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (Exception) when (!process.HasExited)
        {
            // Any failure while FFmpeg still runs kills its process tree. If the exit is then
            // confirmed, the original exception is rethrown; otherwise Stop's own exception
            // replaces it.
            Stop(process);
            throw;
        }
        string error = (await errors).Trim();
        if (process.ExitCode != 0)
            throw new IOException($"FFmpeg could not write the {format} stem (exit {process.ExitCode}): {error}");
    }

    private static void Stop(Process process)
    {
        // Kill errors are ignored because the wait below decides whether the process is really
        // gone.
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        if (!process.WaitForExit(ExitConfirmation))
            throw new StemNativeExitUnconfirmedException("FFmpeg did not confirm its exit after stem writing was stopped.");
    }
}

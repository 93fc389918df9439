/*
 * Cuts a millisecond range from an audio file's first audio stream and writes it through an
 * external FFmpeg process. When normalization is requested, a first FFmpeg pass measures the
 * range's peak before the export. ExportAsync checks its inputs, picks codec and container from
 * the destination extension, and renders into a hidden partial file beside the destination. That
 * file is moved over the destination only when FFmpeg exits cleanly and wrote data. Both passes
 * build their arguments with RangeArguments and run through RunAsync, which stops the process and
 * waits for it when reading or the run fails.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using MelbeFen.Core;

namespace MelbeFen.Desktop;

/// <summary>Writes a time range of an audio file as WAV, AIFF or Ogg Vorbis through the approved FFmpeg runtime.</summary>
internal sealed class LoopExporter
{
    /// <param name="gain">Linear gain applied to the range.</param>
    /// <param name="normalizeOutput">Keeps the result within full scale: a range that would clip after the gain is scaled down to 0 dBFS.</param>
    public async Task ExportAsync(string sourcePath, string destinationPath, long startMilliseconds, long endMilliseconds,
        double gain, bool normalizeOutput, CancellationToken cancellationToken = default)
    {
        // An end at or before the start is rejected here, so FFmpeg never gets a zero or negative
        // -t duration.
        if (endMilliseconds <= startMilliseconds) throw new ArgumentException("The export range is empty.");
        if (!double.IsFinite(gain) || gain <= 0) throw new ArgumentOutOfRangeException(nameof(gain));
        var (codec, format) = Path.GetExtension(destinationPath).ToLowerInvariant() switch
        {
            ".wav" => ("pcm_s24le", "wav"),
            ".aiff" or ".aif" => ("pcm_s24be", "aiff"),
            ".ogg" => ("libvorbis", "ogg"),
            _ => throw new ArgumentException("Export as .wav, .aiff or .ogg.")
        };
        var factor = gain;
        if (normalizeOutput)
        {
            var peak = await MeasurePeakAsync(sourcePath, startMilliseconds, endMilliseconds, cancellationToken).ConfigureAwait(false);
            if (peak <= 0) throw new InvalidDataException("The selected range contains no audio.");
            // Scales only when the gain would clip. With peak 0.8 and gain 1.5 the product 1.2
            // exceeds 1, so the factor becomes 1.25 and the loudest sample lands at 1.0. With peak
            // 0.5 the product is 0.75, so the gain is kept.
            if (peak * gain > 1) factor = 1 / peak;
        }
        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath))!;
        // The partial file sits in the destination's own directory, so the final move stays on one
        // volume, and the GUID keeps parallel exports to the same name apart.
        var temporary = Path.Combine(directory, "." + Path.GetFileName(destinationPath) + "." + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            var arguments = RangeArguments(sourcePath, startMilliseconds, endMilliseconds);
            arguments.AddRange(["-af", "volume=" + factor.ToString("0.########", CultureInfo.InvariantCulture), "-c:a", codec]);
            if (codec == "libvorbis") arguments.AddRange(["-q:a", "6"]);
            arguments.AddRange(["-f", format, temporary]);
            await RunAsync(arguments, null, cancellationToken).ConfigureAwait(false);
            if (!File.Exists(temporary) || new FileInfo(temporary).Length == 0)
                throw new InvalidDataException("FFmpeg produced no audio.");
            File.Move(temporary, destinationPath, true);
        }
        finally
        {
            // Only a leftover partial file remains after a failure; an IOException while deleting
            // it is ignored so it cannot replace the original outcome.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { }
        }
    }

    private static async Task<double> MeasurePeakAsync(string sourcePath, long startMilliseconds, long endMilliseconds, CancellationToken cancellationToken)
    {
        var arguments = RangeArguments(sourcePath, startMilliseconds, endMilliseconds);
        // Decodes to interleaved 32-bit float stereo on standard output, which the reader below
        // scans sample by sample.
        arguments.AddRange(["-ac", "2", "-c:a", "pcm_f32le", "-f", "f32le", "pipe:1"]);
        double peak = 0;
        await RunAsync(arguments, async output =>
        {
            var buffer = new byte[64 * 1024];
            var carry = 0;
            int read;
            while ((read = await output.ReadAsync(buffer.AsMemory(carry), cancellationToken).ConfigureAwait(false)) > 0)
            {
                var available = carry + read;
                // Reads need not end on a sample boundary. With 10 bytes available, 8 form two
                // floats and the last 2 are copied to the buffer start, and the next read fills in
                // after them.
                var whole = available - available % sizeof(float);
                foreach (var sample in MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, whole)))
                    peak = Math.Max(peak, Math.Abs(sample));
                carry = available - whole;
                buffer.AsSpan(whole, carry).CopyTo(buffer);
            }
        }, cancellationToken).ConfigureAwait(false);
        return peak;
    }

    /// <summary>
    /// Placing -ss and -t before -i limits decoding to the range, at millisecond precision: start
    /// 1500 and end 4000 give -ss 1.5 -t 2.5.
    /// </summary>
    private static List<string> RangeArguments(string sourcePath, long startMilliseconds, long endMilliseconds) =>
    [
        "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
        "-ss", (startMilliseconds / 1000d).ToString("0.###", CultureInfo.InvariantCulture),
        "-t", ((endMilliseconds - startMilliseconds) / 1000d).ToString("0.###", CultureInfo.InvariantCulture),
        "-i", Path.GetFullPath(sourcePath), "-map", "0:a:0", "-vn"
    ];

    private static async Task RunAsync(IEnumerable<string> arguments, Func<Stream, Task>? readOutput, CancellationToken cancellationToken)
    {
        using var runtime = ApprovedFfmpegRuntime.Open();
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = runtime.ExecutablePath, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = readOutput is not null
        };
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        process.Start();
        using var stopProcess = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var completion = runtime.CompleteAsync(process, stopProcess.Token);
        string errors;
        try
        {
            // Standard output is redirected only when a reader is given, and it is drained here
            // before the completion is awaited.
            if (readOutput is not null) await readOutput(process.StandardOutput.BaseStream).ConfigureAwait(false);
            errors = await completion.ConfigureAwait(false);
        }
        catch
        {
            // Cancelling the linked token stops the runtime's completion task. That task is
            // awaited and its own failure discarded before the original exception is rethrown.
            stopProcess.Cancel();
            try { await completion.ConfigureAwait(false); } catch (Exception) { }
            throw;
        }
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"FFmpeg could not export the audio: {errors.Trim()}");
    }
}

/*
 * Runs one stem-separation job from command-line pairs. It validates the arguments, opens the
 * approved FFmpeg runtime, decodes the source to stereo float, and hands the audio to
 * StemSeparator, which writes the stems. Progress reaches the parent as flushed text lines on
 * standard output. Each failure is reduced to a message on standard error and one of the exit
 * codes. Decoding buffers the whole PCM stream in memory and checks the memory policy before the
 * channel arrays are allocated.
 */
using System.Diagnostics;
using System.Globalization;
using MelbeFen.Core;

namespace MelbeFen.StemSeparation.Spike;

/// <summary>
/// The stem worker behind <c>--stem-worker</c>, started by the Pro program's <c>StemWorkerService</c>.
/// Arguments (pairs): <c>--source</c> audio file, <c>--output</c> stem folder, <c>--model</c> ONNX file,
/// <c>--ffmpeg</c> approved FFmpeg executable, <c>--format</c> <see cref="StemFileFormat"/> name,
/// <c>--policy</c> <see cref="StemDestinationPolicy"/> name; optional <c>--private</c> job workspace and
/// <c>--model-sha256</c> (default: the pinned release model).
/// Standard output carries one line per step, <c>progress &lt;phase&gt; &lt;completed&gt; &lt;total&gt;</c>
/// (phases <c>decode</c>, <c>inference</c>, <c>write</c>); standard error carries the failure message.
/// Exit codes: 0 done, 1 failed, 2 invalid arguments, 3 an FFmpeg child's exit could not be confirmed, 4 disk full.
/// </summary>
public static class StemWorkerProgram
{
    public const int Succeeded = 0, Failed = 1, InvalidArguments = 2, NativeExitUnconfirmed = 3, DiskFull = 4;

    public static Task<int> RunAsync(string[] args) => RunAsync(args, Console.Out, Console.Error);

    internal static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        bool valid = args.Length % 2 == 0;
        // Each name must start with "--" and is stored without it, so "--source a.wav" becomes
        // source = a.wav. An odd argument count fails at once, and TryAdd rejects a repeated name.
        for (int i = 0; valid && i < args.Length; i += 2)
            valid = args[i].StartsWith("--", StringComparison.Ordinal) && options.TryAdd(args[i][2..], args[i + 1]);
        string[] required = ["source", "output", "model", "ffmpeg", "format", "policy"];
        // IsDefined is checked after TryParse because TryParse also accepts numeric text, such as
        // "7", that names no member of the enum.
        if (!valid || required.Any(name => !options.ContainsKey(name))
            || options.Keys.Any(name => !required.Contains(name) && name is not ("private" or "model-sha256"))
            || !Enum.TryParse<StemFileFormat>(options["format"], out var format) || !Enum.IsDefined(format)
            || !Enum.TryParse<StemDestinationPolicy>(options["policy"], out var policy) || !Enum.IsDefined(policy))
        {
            await error.WriteLineAsync("Usage: --stem-worker --source <audio> --output <folder> --model <onnx> --ffmpeg <ffmpeg> "
                + "--format <Wav|Flac> --policy <OverwriteVerified|Persistent|DeleteOnClose> [--private <folder>] [--model-sha256 <hex>]");
            return InvalidArguments;
        }
        var progress = new LineProgress(output);
        try
        {
            using var runtime = ApprovedFfmpegRuntime.OpenForExecution(Path.GetFullPath(options["ffmpeg"]));
            // A decode step with zero counts is reported before FFmpeg starts, so the parent sees
            // the job begin even if decoding takes a while.
            progress.Report(new SeparationProgress("decode", 0, 0, 0));
            var audio = await DecodeAsync(runtime, options["source"]);
            await StemSeparator.SeparateToDirectoryAsync(options["model"], audio, options["output"], progress,
                CancellationToken.None, format, runtime.ExecutablePath, options.GetValueOrDefault("private"), policy,
                options.GetValueOrDefault("model-sha256") ?? StemSeparator.ExpectedModelSha256);
            return Succeeded;
        }
        catch (StemNativeExitUnconfirmedException exception)
        {
            // An unconfirmed FFmpeg exit gets its own code so the parent can tell that a child may
            // still be writing files.
            await error.WriteLineAsync(exception.Message);
            return NativeExitUnconfirmed;
        }
        catch (Exception exception)
        {
            await error.WriteLineAsync(exception.Message);
            // All other failures print their message and become DiskFull when
            // AudioStorage.IsDiskFull recognizes the exception, otherwise Failed.
            return AudioStorage.IsDiskFull(exception) ? DiskFull : Failed;
        }
        finally
        {
            // Both writers are flushed on every path, including failures, so the parent receives
            // the last progress line and error message.
            await output.FlushAsync();
            await error.FlushAsync();
        }
    }

    /// <summary>Decodes the first audio stream to 44.1 kHz stereo float.</summary>
    private static async Task<AudioBuffer> DecodeAsync(ApprovedFfmpegLease runtime, string sourcePath)
    {
        sourcePath = Path.GetFullPath(sourcePath);
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Audio file was not found.", sourcePath);
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = runtime.ExecutablePath, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true
        };
        // FFmpeg takes only the first audio stream, drops video, converts to two channels,
        // resamples to StemSeparator.SampleRate and writes raw little-endian float to standard
        // output.
        foreach (var argument in (string[])["-hide_banner", "-loglevel", "error", "-nostdin", "-i", sourcePath,
            "-map", "0:a:0", "-vn", "-ac", "2", "-ar", StemSeparator.SampleRate.ToString(CultureInfo.InvariantCulture),
            "-c:a", "pcm_f32le", "-f", "f32le", "pipe:1"])
            process.StartInfo.ArgumentList.Add(argument);
        process.Start();
        using var stopProcess = new CancellationTokenSource();
        var completion = runtime.CompleteAsync(process, stopProcess.Token);
        var pcm = new MemoryStream();
        string errorText;
        try
        {
            await process.StandardOutput.BaseStream.CopyToAsync(pcm);
            errorText = await completion;
        }
        catch
        {
            // On failure the stop token is cancelled, and any error from the completion task is
            // swallowed so the original exception surfaces.
            stopProcess.Cancel();
            try { await completion; } catch (Exception) { }
            throw;
        }
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"FFmpeg could not decode '{Path.GetFileName(sourcePath)}': {errorText.Trim()}");
        const int bytesPerFrame = 2 * sizeof(float);
        // Each frame is 8 bytes: 80 bytes give 10 frames, while 81 bytes or none are refused as
        // incomplete or empty.
        if (pcm.Length == 0 || pcm.Length % bytesPerFrame != 0)
            throw new InvalidDataException("FFmpeg produced empty or incomplete audio.");
        int frames = checked((int)(pcm.Length / bytesPerFrame));
        // The memory check runs before the two channel arrays are allocated, so an oversized track
        // fails with a message instead of exhausting memory.
        StemMemoryPolicy.EnsureFrames(frames);
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm.GetBuffer().AsSpan(0, (int)pcm.Length));
        var left = new float[frames];
        var right = new float[frames];
        for (int i = 0; i < frames; i++) { left[i] = samples[2 * i]; right[i] = samples[2 * i + 1]; }
        return new AudioBuffer(StemSeparator.SampleRate, left, right);
    }

    private sealed class LineProgress(TextWriter output) : IProgress<SeparationProgress>
    {
        public void Report(SeparationProgress value)
        {
            // Invariant culture keeps the numbers parseable regardless of locale, and the flush
            // delivers each line as it happens rather than at exit.
            output.WriteLine(string.Create(CultureInfo.InvariantCulture, $"progress {value.Phase} {value.Completed} {value.Total}"));
            output.Flush();
        }
    }
}

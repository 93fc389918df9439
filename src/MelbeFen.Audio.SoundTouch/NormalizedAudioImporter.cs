/*
 * Decodes an audio file with ffmpeg into a temporary raw stereo 48 kHz 32-bit float PCM file and
 * returns it as a disposable record. ImportAsync builds the ffmpeg command line. DecodeAsync then
 * streams ffmpeg's standard output into a storage-owned file while the runtime lease waits for the
 * process. The file length is checked to hold whole frames, and a second sequential pass over the
 * file computes peak values for a waveform. Import blocks on the same async path.
 */
using System.Diagnostics;
using MelbeFen.Core;

namespace MelbeFen.Audio.SoundTouch;

public sealed record NormalizedAudioFile(string SourcePath, string PcmPath, int SampleRate, int Channels,
    long FrameCount, TimeSpan ImportTime) : IDisposable
{
    /// <summary>
    /// Only the internal constructor sets this, so records built through the public positional
    /// constructor release nothing on Dispose.
    /// </summary>
    private OwnedPcmFile? _ownedPcm;
    internal NormalizedAudioFile(string sourcePath, OwnedPcmFile ownedPcm, int sampleRate, int channels,
        long frameCount, TimeSpan importTime) : this(sourcePath, ownedPcm.Path, sampleRate, channels, frameCount,
        importTime) => _ownedPcm = ownedPcm;
    public float[] WaveformPeaks { get; init; } = Array.Empty<float>();
    /// <summary>
    /// For example, 96,000 frames at 48,000 Hz give 2 seconds.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromSeconds((double)FrameCount / SampleRate);

    public void Dispose()
    {
        var owned = _ownedPcm;
        // Disposal happens only while PcmPath still names the owned file, so a with-copy pointing
        // elsewhere does not release it; Interlocked.Exchange clears the field first, so repeated
        // or concurrent Dispose calls on one instance dispose it at most once.
        if (owned is not null && string.Equals(PcmPath, owned.Path, StringComparison.Ordinal))
            Interlocked.Exchange(ref _ownedPcm, null)?.Dispose();
    }
}

public interface INormalizedAudioImporter
{
    string FfmpegPath { get; }
    NormalizedAudioFile Import(string sourcePath);
    /// <summary>
    /// The default body does nothing, so implementations that do not override it skip any space
    /// check.
    /// </summary>
    void EnsureCapacity(TimeSpan duration, int tracks) { }
}

public sealed class NormalizedAudioImporter : INormalizedAudioImporter
{
    public const int SampleRate = 48_000;
    public const int Channels = 2;
    /// <summary>
    /// 2 channels × 4 bytes gives 8 bytes per frame.
    /// </summary>
    public const int BytesPerFrame = Channels * sizeof(float);
    /// <summary>
    /// 128 MiB of headroom is added on top of the estimated PCM size.
    /// </summary>
    private const long ImportReserveBytes = 128L * 1024 * 1024;
    private readonly string _ffmpegPath;
    private readonly OwnedPcmStorage _storage;
    public NormalizedAudioImporter(string? ffmpegPath = null) : this(ffmpegPath, OwnedPcmStorage.Shared) { }

    internal NormalizedAudioImporter(string? ffmpegPath, OwnedPcmStorage storage)
    {
        // The lease is opened only to resolve the executable path, and is disposed before the
        // constructor returns.
        using var runtime = ffmpegPath is null
            ? ApprovedFfmpegRuntime.Open()
            : ApprovedFfmpegRuntime.OpenForExecution(ffmpegPath);
        _ffmpegPath = runtime.ExecutablePath;
        _storage = storage;
    }
    public string FfmpegPath => _ffmpegPath;
    /// <summary>
    /// Wrapping the sum in checked makes an oversized estimate throw OverflowException instead of
    /// wrapping negative.
    /// </summary>
    public void EnsureCapacity(TimeSpan duration, int tracks) => AudioStorage.EnsureAvailable(_storage.DirectoryPath,
        checked(AudioStorage.PcmBytes(duration, SampleRate, BytesPerFrame, tracks) + ImportReserveBytes),
        "temporary audio", null);
    /// <summary>
    /// Blocks the calling thread until decoding and peak building finish, with no way to cancel.
    /// </summary>
    public NormalizedAudioFile Import(string sourcePath) => ImportAsync(sourcePath).GetAwaiter().GetResult();

    public async Task<NormalizedAudioFile> ImportAsync(string sourcePath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The full path is used for the existence check, the ffmpeg argument and the returned
        // record alike.
        sourcePath = Path.GetFullPath(sourcePath);
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Audio file was not found.", sourcePath);
        // From here the PCM file belongs to this method until it is handed to the record; the
        // catch disposes it on any failure, cancellation included.
        var ownedPcm = _storage.Create();
        var pcmPath = ownedPcm.Path;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var runtime = ApprovedFfmpegRuntime.OpenForExecution(_ffmpegPath);
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = true
            };
            // Logs errors only, never reads stdin, and overwrites output.
            process.StartInfo.ArgumentList.Add("-hide_banner"); process.StartInfo.ArgumentList.Add("-loglevel");
            process.StartInfo.ArgumentList.Add("error"); process.StartInfo.ArgumentList.Add("-nostdin");
            process.StartInfo.ArgumentList.Add("-y");
            process.StartInfo.ArgumentList.Add("-i"); process.StartInfo.ArgumentList.Add(sourcePath);
            // Takes the first audio stream only, drops video, and converts to the class constants
            // as raw little-endian floats on stdout; ArgumentList passes each item separately, so
            // paths with spaces need no quoting.
            process.StartInfo.ArgumentList.Add("-map"); process.StartInfo.ArgumentList.Add("0:a:0");
            process.StartInfo.ArgumentList.Add("-vn"); process.StartInfo.ArgumentList.Add("-ac");
            process.StartInfo.ArgumentList.Add(Channels.ToString()); process.StartInfo.ArgumentList.Add("-ar");
            process.StartInfo.ArgumentList.Add(SampleRate.ToString()); process.StartInfo.ArgumentList.Add("-c:a");
            process.StartInfo.ArgumentList.Add("pcm_f32le"); process.StartInfo.ArgumentList.Add("-f");
            process.StartInfo.ArgumentList.Add("f32le"); process.StartInfo.ArgumentList.Add("pipe:1");
            var errorText = await DecodeAsync(runtime, process, ownedPcm, cancellationToken).ConfigureAwait(false);
            if (process.ExitCode != 0) throw new InvalidOperationException(
                $"FFmpeg could not decode '{Path.GetFileName(sourcePath)}': {errorText.Trim()}");
            var length = new FileInfo(pcmPath).Length;
            // A length that is not a multiple of 8 means a partial frame: 100 bytes would be 12.5
            // frames and is rejected.
            if (length == 0 || length % BytesPerFrame != 0)
                throw new InvalidDataException("FFmpeg produced an empty or incomplete PCM cache.");
            stopwatch.Stop();
            var frameCount = length / BytesPerFrame;
            // A cancellation arriving this late still reaches the catch, so the PCM file is
            // disposed.
            cancellationToken.ThrowIfCancellationRequested();
            return new NormalizedAudioFile(sourcePath, ownedPcm, SampleRate, Channels, frameCount, stopwatch.Elapsed)
                { WaveformPeaks = BuildWaveformPeaks(pcmPath, frameCount, cancellationToken) };
        }
        catch { ownedPcm.Dispose(); throw; }
    }

    /// <summary>
    /// Completion is started before stdout is copied so both run together. The linked source lets
    /// the catch stop the process even when the caller's token was never cancelled. The
    /// completion's own exception is swallowed so that the copy failure is rethrown.
    /// </summary>
    internal static async Task<string> DecodeAsync(ApprovedFfmpegLease runtime, Process process,
        OwnedPcmFile ownedPcm, CancellationToken cancellationToken)
    {
        process.Start();
        using var stopProcess = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var completion = runtime.CompleteAsync(process, stopProcess.Token);
        try
        {
            await ownedPcm.CopyFromAsync(process.StandardOutput.BaseStream, cancellationToken).ConfigureAwait(false);
            return await completion.ConfigureAwait(false);
        }
        catch
        {
            stopProcess.Cancel();
            try { await completion.ConfigureAwait(false); } catch (Exception) { }
            throw;
        }
    }

    private static float[] BuildWaveformPeaks(string pcmPath, long frameCount, CancellationToken cancellationToken)
    {
        // The target is one bucket per 10 ms (480 frames), clamped to 2048–131,072. For 60 s
        // (2,880,000 frames) this gives 6000 buckets of 480 frames. For 48,000 frames, 100 is
        // clamped to 2048, framesPerBucket becomes ceil(23.4) = 24, and the array gets 2000
        // entries.
        var bucketCount = (int)Math.Clamp(frameCount / Math.Max(1, SampleRate / 100), 2048, 131_072);
        var framesPerBucket = Math.Max(1L, (long)Math.Ceiling(frameCount / (double)bucketCount));
        var peaks = new float[checked((int)Math.Ceiling(frameCount / (double)framesPerBucket))];
        var buffer = new byte[64 * 1024];
        using var stream = new FileStream(pcmPath, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length,
            FileOptions.SequentialScan);
        long frameIndex = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Bytes are reinterpreted in machine byte order, which matches f32le on little-endian
            // hosts.
            var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, read));
            for (var index = 0; index + Channels <= samples.Length; index += Channels)
            {
                float peak = 0;
                for (var channel = 0; channel < Channels; channel++) peak = Math.Max(peak, Math.Abs(samples[index + channel]));
                // Min keeps any frames past the computed buckets in the last entry.
                var bucket = (int)Math.Min(peaks.Length - 1, frameIndex / framesPerBucket);
                // Each bucket keeps the largest absolute sample seen in any channel.
                peaks[bucket] = Math.Max(peaks[bucket], peak);
                frameIndex++;
            }
        }
        return peaks;
    }
}

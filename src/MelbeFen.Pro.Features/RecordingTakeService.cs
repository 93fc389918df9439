/*
 * Captured packets pass through a bounded channel to one writer task. That task converts them to
 * 16- or 24-bit PCM and appends them to the recovery file, after a 44-byte placeholder header.
 * CompleteAsync closes the channel, waits for the writer, writes the real header and renames the
 * file to the master. It then has FFmpeg build the synchronized file and writes the metadata
 * through a staged file. DisposeAsync ends the take without those steps and deletes the recovery
 * file only if no frames were captured. _state is 0 while open, 1 once completing and 2 once
 * disposed; TryWrite accepts packets only at 0. The static members load, delete, rebuild and merge
 * stored takes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

/// <summary>
/// One recording take: captured packets are written at the device format to <c>recording-master.wav</c>
/// (through <c>recording-recovery.wav</c> while recording); on completion FFmpeg builds the 48 kHz stereo
/// <c>recording-sync.wav</c>, which begins at the take's source frame and is corrected for the speed, pitch and
/// latency of the take, and <c>recording.json</c> is written last.
/// </summary>
public sealed class RecordingTakeService : IAsyncDisposable
{
    /// <summary>
    /// The rate of every synchronized file and the unit of all source frame numbers.
    /// </summary>
    public const int SynchronizedSampleRate = 48_000;
    private const int SynchronizedChannels = 2;
    private const int WaveHeaderBytes = 44;
    /// <summary>
    /// When this many packets are waiting, TryWrite drops the next one and sets Overflowed.
    /// </summary>
    private const int QueuedPackets = 1024;
    private readonly RecordingTakeRequest _request;
    /// <summary>
    /// SingleReader holds because WriteAsync is the channel's only reader.
    /// </summary>
    private readonly Channel<AudioCapturePacket> _packets =
        Channel.CreateBounded<AudioCapturePacket>(new BoundedChannelOptions(QueuedPackets) { SingleReader = true });
    private readonly FileStream _recovery;
    private readonly Task _writer;
    private readonly int _bitDepth;
    /// <summary>
    /// Read and written through Interlocked, because SetSourceStartFrame may run on another thread
    /// than CompleteAsync.
    /// </summary>
    private long _sourceStartFrame;
    /// <summary>
    /// Both are set from the first accepted packet and stay 0 until then.
    /// </summary>
    private int _sampleRate;
    private int _channels;
    private long _capturedFrames;
    private volatile bool _overflowed;
    private bool _recoveryClosed;
    private int _state;

    public RecordingTakeService(RecordingTakeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Speed is later the divisor of the atempo factor, and ReadMetadata rejects non-positive
        // speeds, so it is checked up front.
        if (!double.IsFinite(request.Speed) || request.Speed <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "The take speed must be positive.");
        _request = request;
        _bitDepth = (int)request.Audio.BitDepth;
        _sourceStartFrame = Math.Max(0, request.SourceStartFrame);
        PrivateOwnedStorage.EnsureDirectory(request.OutputDirectory);
        _recovery = PrivateOwnedStorage.OpenFile(Path.Combine(request.OutputDirectory, RecordingStorage.RecoveryFileName), FileMode.Create);
        // Zeros reserve the header so samples start at byte 44; CloseRecovery overwrites it with
        // the real header.
        _recovery.Write(new byte[WaveHeaderBytes]);
        _writer = Task.Run(WriteAsync);
    }

    public string OutputDirectory => _request.OutputDirectory;

    /// <summary>True when a packet could not be kept (the writer fell behind, failed, or the format changed).</summary>
    public bool Overflowed => _overflowed;

    /// <summary>The source frame (48 kHz) at which the first captured packet began.</summary>
    public void SetSourceStartFrame(long frame) => Interlocked.Exchange(ref _sourceStartFrame, Math.Max(0, frame));

    /// <summary>Queues one packet without blocking the capture thread.</summary>
    public bool TryWrite(AudioCapturePacket packet)
    {
        // Packets after completion or disposal, and empty packets, are refused without counting as
        // overflow.
        if (Volatile.Read(ref _state) != 0 || packet.Frames == 0) return false;
        if (_packets.Writer.TryWrite(packet)) return true;
        // The packet is dropped, not queued, so the capture thread never waits.
        _overflowed = true;
        return false;
    }

    public async Task<RecordingTakeMetadata> CompleteAsync()
    {
        // Only the first caller moves the state from 0. A second call, or a call after
        // DisposeAsync, throws.
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
            throw new InvalidOperationException("This recording take has already ended.");
        _packets.Writer.TryComplete();
        // The writer drains every queued packet before the header is written, and any writer
        // exception surfaces here.
        await _writer.ConfigureAwait(false);
        CloseRecovery();
        // The header is already in place; DisposeAsync later deletes this empty recovery file.
        if (_capturedFrames == 0) throw new InvalidOperationException("No audio was captured.");
        File.Move(Path.Combine(OutputDirectory, RecordingStorage.RecoveryFileName),
            Path.Combine(OutputDirectory, RecordingStorage.MasterFileName), true);
        var metadata = new RecordingTakeMetadata(
            RecordingTakeMetadata.CurrentSchemaVersion,
            Path.GetFullPath(_request.SourcePath),
            Interlocked.Read(ref _sourceStartFrame),
            _request.Speed,
            _request.Semitones,
            _request.Cents,
            _sampleRate,
            _channels,
            _bitDepth,
            _capturedFrames,
            _request.Audio.LatencyCompensationMilliseconds,
            RecordingStorage.MasterFileName,
            RecordingStorage.SynchronizedFileName,
            DateTimeOffset.UtcNow);
        // The synchronized file is built before the metadata, so if FFmpeg fails this method
        // throws before any metadata is written.
        await BuildSynchronizedAsync(OutputDirectory, metadata, _request.FfmpegPath).ConfigureAwait(false);
        var metadataPath = Path.Combine(OutputDirectory, RecordingStorage.MetadataFileName);
        // The JSON goes to a uniquely named file that is then moved over recording.json, so
        // readers never see half-written metadata. The finally block removes the staged file if
        // the move did not happen.
        var staged = Path.Combine(OutputDirectory, $".recording-{Guid.NewGuid():N}.json");
        try
        {
            await File.WriteAllTextAsync(staged, JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }))
                .ConfigureAwait(false);
            File.Move(staged, metadataPath, true);
        }
        finally
        {
            if (File.Exists(staged)) File.Delete(staged);
        }
        return metadata;
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose returns at once. A dispose after CompleteAsync still runs, but
        // CloseRecovery is then a no-op.
        if (Interlocked.Exchange(ref _state, 2) == 2) return;
        _packets.Writer.TryComplete();
        try { await _writer.ConfigureAwait(false); }
        catch (Exception) { /* CompleteAsync reports a failed writer; the recovery file keeps what was written. */ }
        CloseRecovery();
        var recovery = Path.Combine(OutputDirectory, RecordingStorage.RecoveryFileName);
        // A take with captured frames keeps its recovery file when it was never completed.
        if (_capturedFrames == 0 && File.Exists(recovery)) File.Delete(recovery);
    }

    /// <summary>Reads a take whose synchronized audio is complete; null when the take is absent, damaged or needs a rebuild.</summary>
    public static RecordingTakeMetadata? Load(string metadataPath)
    {
        var metadata = ReadMetadata(metadataPath);
        // The synchronized file is resolved beside the metadata file, and it must have a data
        // chunk lying wholly inside the file.
        return metadata is not null &&
               IsCompleteWave(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(metadataPath))!, metadata.SynchronizedFile))
            ? metadata
            : null;
    }

    /// <summary>Removes the take: its metadata first, so a partly deleted take is never loaded.</summary>
    public static void Delete(string metadataPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(metadataPath))!;
        foreach (var name in new[]
                 {
                     Path.GetFileName(metadataPath), RecordingStorage.MasterFileName,
                     RecordingStorage.SynchronizedFileName, RecordingStorage.RecoveryFileName
                 })
        {
            var path = Path.Combine(directory, name);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>Builds the synchronized file again from the master; false when the master does not match the metadata.</summary>
    public static async Task<bool> RebuildSynchronizedAsync(string metadataPath, string ffmpegPath)
    {
        var metadata = ReadMetadata(metadataPath);
        if (metadata is null) return false;
        var directory = Path.GetDirectoryName(Path.GetFullPath(metadataPath))!;
        // The master's header must agree with the metadata in rate, channels, bit depth and frame
        // count before anything is rebuilt.
        var master = ReadWave(Path.Combine(directory, metadata.MasterFile));
        if (master is null || master.Value.SampleRate != metadata.SampleRate || master.Value.Channels != metadata.Channels ||
            master.Value.BitsPerSample != metadata.BitDepth || master.Value.Frames != metadata.CapturedFrames)
            return false;
        await BuildSynchronizedAsync(directory, metadata, ffmpegPath).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Writes one synchronized file that begins at source frame 0: the existing take where it lies, and the
    /// replacement over it wherever the replacement lies. Returns the written frame count.
    /// </summary>
    public static long MergeSynchronizedAssets(string existingSynchronized, long existingStartFrame,
        string replacementSynchronized, long replacementStartFrame, string destination)
    {
        // Both inputs must be 48 kHz stereo 32-bit float files; anything else throws
        // InvalidDataException.
        var existing = RequireSynchronized(existingSynchronized);
        var replacement = RequireSynchronized(replacementSynchronized);
        existingStartFrame = Math.Max(0, existingStartFrame);
        replacementStartFrame = Math.Max(0, replacementStartFrame);
        // Example: an existing take of 96000 frames at 0 and a replacement of 96000 at 48000 give
        // 144000 frames. Frames 48000 to 143999 come from the replacement.
        var total = Math.Max(existingStartFrame + existing.Frames, replacementStartFrame + replacement.Frames);
        const int frameBytes = SynchronizedChannels * sizeof(float);
        using var existingStream = new FileStream(existingSynchronized, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var replacementStream = new FileStream(replacementSynchronized, FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew makes the merge fail rather than overwrite an existing destination.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // The checked multiply throws on overflow, and WaveHeader caps the size fields at
        // uint.MaxValue.
        output.Write(WaveHeader(SynchronizedSampleRate, SynchronizedChannels, 32, 3, checked(total * frameBytes)));
        // Blocks of 8192 frames, 65536 bytes each.
        var buffer = new byte[8192 * frameBytes];
        var blockFrames = buffer.Length / frameBytes;
        for (long frame = 0; frame < total; frame += blockFrames)
        {
            var count = (int)Math.Min(blockFrames, total - frame);
            // Cleared so frames that neither file covers are written as silence, which is float
            // zero.
            Array.Clear(buffer, 0, count * frameBytes);
            CopyOverlap(existingStream, existing, existingStartFrame, frame, count, buffer);
            // Copied second, so the replacement overwrites the existing take wherever both cover a
            // frame.
            CopyOverlap(replacementStream, replacement, replacementStartFrame, frame, count, buffer);
            output.Write(buffer, 0, count * frameBytes);
        }
        output.Flush(true);
        return total;
    }

    /// <summary>
    /// The source frame (48 kHz) of a packet's first sample, estimated from timestamps when the device gave none:
    /// from the playhead when playback was already running or the playhead has moved (it counts the output buffer
    /// that Play filled, as the latency compensation does), else from when playback was started.
    /// </summary>
    public static long CapturePacketStartFrame(long initialFrame, bool wasPlaying, long positionFrame, int packetFrames,
        int sampleRate, double speed, long playbackStartedTimestamp, long nowTimestamp, long timestampFrequency)
    {
        // Example: a 480-frame packet at 48000 Hz lasts 0.01 s. With the playhead at 96000 and
        // speed 1 the start is 96000 − 480 = 95520; at speed 0.5 it is 96000 − 240.
        var packetSeconds = sampleRate > 0 ? packetFrames / (double)sampleRate : 0;
        if (wasPlaying || positionFrame > initialFrame)
            return Math.Max(0, positionFrame - (long)Math.Round(packetSeconds * speed * SynchronizedSampleRate));
        // Otherwise elapsed playback time is used. Example: 0.5 s since play, less the 0.01 s
        // packet, leaves 0.49 s, which at speed 1 is initialFrame + 23520.
        var playedSeconds = (nowTimestamp - playbackStartedTimestamp) / (double)timestampFrequency - packetSeconds;
        return Math.Max(0, initialFrame + (long)Math.Round(playedSeconds * speed * SynchronizedSampleRate));
    }

    internal static RecordingTakeMetadata? ReadMetadata(string metadataPath)
    {
        try
        {
            if (!File.Exists(metadataPath)) return null;
            var metadata = JsonSerializer.Deserialize<RecordingTakeMetadata>(File.ReadAllBytes(metadataPath));
            // Only the current schema and the fixed file names are accepted, so metadata never
            // points at other files. A negative count or a missing source path also yields null.
            return metadata is
                   {
                       SchemaVersion: RecordingTakeMetadata.CurrentSchemaVersion,
                       MasterFile: RecordingStorage.MasterFileName,
                       SynchronizedFile: RecordingStorage.SynchronizedFileName,
                       SampleRate: > 0, Channels: > 0, CapturedFrames: >= 0, SourceStartFrame: >= 0
                   } && double.IsFinite(metadata.CaptureSpeed) && metadata.CaptureSpeed > 0 && metadata.SourcePath is not null
                ? metadata
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable or malformed metadata is reported as absent rather than thrown.
            return null;
        }
    }

    /// <summary>True for a WAV file whose header was completed (its data chunk lies wholly inside the file).</summary>
    internal static bool IsCompleteWave(string path) => ReadWave(path) is not null;

    /// <summary>
    /// The format is fixed by the first packet. A packet with a zero sample rate is taken at the
    /// requested rate. Later packets in another format are skipped and flag Overflowed.
    /// </summary>
    private async Task WriteAsync()
    {
        var bytes = Array.Empty<byte>();
        try
        {
            await foreach (var packet in _packets.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                var sampleRate = packet.SampleRate > 0 ? packet.SampleRate : _request.Audio.SampleRate;
                if (_sampleRate == 0)
                {
                    _sampleRate = sampleRate;
                    _channels = packet.Channels;
                }
                else if (sampleRate != _sampleRate || packet.Channels != _channels)
                {
                    _overflowed = true;
                    continue;
                }
                // Example: 480 stereo frames at 24 bits are 960 samples and 2880 bytes. The buffer
                // only ever grows.
                var samples = packet.Frames * _channels;
                var length = samples * (_bitDepth / 8);
                if (bytes.Length < length) bytes = new byte[length];
                for (var index = 0; index < samples; index++)
                {
                    // Clamped so full-scale values cannot wrap. For 16 bits, 0.5 × 32767 =
                    // 16383.5, which rounds to even, 16384.
                    var value = Math.Clamp(packet.Samples[index], -1f, 1f);
                    if (_bitDepth == 16)
                    {
                        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(index * 2), (short)Math.Round(value * short.MaxValue));
                    }
                    else
                    {
                        // Scaled to ±8388607 and stored as three little-endian bytes, the low byte
                        // first.
                        var sample = (int)Math.Round(value * 8_388_607);
                        bytes[index * 3] = (byte)sample;
                        bytes[index * 3 + 1] = (byte)(sample >> 8);
                        bytes[index * 3 + 2] = (byte)(sample >> 16);
                    }
                }
                await _recovery.WriteAsync(bytes.AsMemory(0, length)).ConfigureAwait(false);
                // Frames are counted only after their bytes were written, so the header matches
                // the data.
                _capturedFrames += packet.Frames;
            }
        }
        catch
        {
            // Flags the take and rethrows, so CompleteAsync's await sees the failure.
            _overflowed = true;
            throw;
        }
    }

    private void CloseRecovery()
    {
        // Runs once, whether reached from CompleteAsync or DisposeAsync.
        if (_recoveryClosed) return;
        _recoveryClosed = true;
        using (_recovery)
        {
            // Example: 48000 stereo frames at 16 bits give 192000 data bytes.
            var dataBytes = _capturedFrames * _channels * (_bitDepth / 8);
            _recovery.Position = 0;
            // With no packets, the requested rate and one channel still make a readable header.
            _recovery.Write(WaveHeader(_sampleRate > 0 ? _sampleRate : _request.Audio.SampleRate,
                Math.Max(1, _channels), _bitDepth, 1, dataBytes));
            _recovery.Flush(true);
        }
    }

    private static async Task BuildSynchronizedAsync(string directory, RecordingTakeMetadata metadata, string ffmpegPath)
    {
        var master = Path.Combine(directory, metadata.MasterFile);
        var staged = Path.Combine(directory, $".recording-sync-{Guid.NewGuid():N}.wav");
        try
        {
            // The process runs the executable path that this runtime returns, not ffmpegPath
            // itself.
            using var runtime = ApprovedFfmpegRuntime.OpenForExecution(ffmpegPath);
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = runtime.ExecutablePath, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
            };
            // The output is 48 kHz stereo 32-bit float WAV, the format RequireSynchronized and
            // MergeSynchronizedAssets demand.
            foreach (var argument in new[]
                     {
                         "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", master, "-vn",
                         "-af", SynchronizationFilter(metadata), "-ac", "2", "-ar", "48000", "-c:a", "pcm_f32le",
                         "-bitexact", "-map_metadata", "-1", "-f", "wav", staged
                     })
                process.StartInfo.ArgumentList.Add(argument);
            process.Start();
            var errors = await runtime.CompleteAsync(process, CancellationToken.None).ConfigureAwait(false);
            // A zero exit code alone is not enough; the staged file must also have a complete data
            // chunk. On failure the finally block removes it.
            if (process.ExitCode != 0 || !IsCompleteWave(staged))
                throw new IOException($"FFmpeg could not build the synchronized recording: {errors.Trim()}");
            File.Move(staged, Path.Combine(directory, metadata.SynchronizedFile), true);
        }
        finally
        {
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    /// <summary>
    /// Drops the measured latency from the start, undoes the take's pitch shift (resampling) and returns the
    /// take from the played-back speed to source time (atempo), at 48 kHz stereo.
    /// </summary>
    internal static string SynchronizationFilter(RecordingTakeMetadata metadata)
    {
        var filters = new List<string>();
        // Mono is copied to both channels.
        if (metadata.Channels == 1) filters.Add("pan=stereo|c0=c0|c1=c0");
        // Example: 12 ms at 44100 Hz is 529.2, rounded to 529 frames. Positive values are trimmed
        // from the start and timestamps reset to zero. Negative values are padded as silence in
        // every channel.
        var latencyFrames = (long)Math.Round(metadata.LatencyCompensationMilliseconds * metadata.SampleRate / 1000.0);
        if (latencyFrames > 0)
        {
            filters.Add($"atrim=start_sample={latencyFrames}");
            filters.Add("asetpts=N/SR/TB");
        }
        else if (latencyFrames < 0)
        {
            filters.Add($"adelay=delays={-latencyFrames}S:all=1");
        }
        var tempo = 1.0 / metadata.CaptureSpeed;
        // Example: +2 semitones at 48000 Hz gives 48000 × 2^(−1/6) ≈ 42763. asetrate at that rate
        // lowers the pitch and lengthens the audio, so tempo is multiplied by 48000/42763 ≈ 1.169
        // to keep the duration.
        var pitchRate = (int)Math.Round(metadata.SampleRate *
            Math.Pow(2, -(metadata.CaptureSemitones + metadata.CaptureCents / 100.0) / 12.0));
        if (pitchRate != metadata.SampleRate)
        {
            filters.Add($"asetrate={pitchRate}");
            tempo *= metadata.SampleRate / (double)pitchRate;
        }
        filters.Add($"aresample={SynchronizedSampleRate}");
        // Each atempo factor stays within 0.5 to 2. Example: a tempo of 0.2 becomes 0.5, 0.5 and
        // 0.8.
        for (; tempo < 0.5; tempo /= 0.5) filters.Add("atempo=0.5");
        for (; tempo > 2; tempo /= 2) filters.Add("atempo=2");
        // A remainder within 1e-9 of 1 adds no filter; otherwise it is written with up to nine
        // decimals in invariant culture.
        if (Math.Abs(tempo - 1) > 1e-9) filters.Add("atempo=" + tempo.ToString("0.#########", CultureInfo.InvariantCulture));
        return string.Join(',', filters);
    }

    private readonly record struct WaveInfo(int Format, int Channels, int SampleRate, int BitsPerSample, long DataOffset, long DataBytes)
    {
        /// <summary>
        /// Frames are data bytes divided by the block size, so 8 bytes per stereo float frame. The
        /// Max guards against a zero channel count or bit depth.
        /// </summary>
        public long Frames => DataBytes / Math.Max(1, Channels * BitsPerSample / 8);
    }

    /// <summary>
    /// Checks RIFF/WAVE, then walks the chunks and reads the format from "fmt ". For
    /// WAVE_FORMAT_EXTENSIBLE it takes the subformat's code. Odd-sized chunks skip their pad byte.
    /// A data chunk counts only after a format was read and when it ends inside the file; every
    /// other case yields null.
    /// </summary>
    private static WaveInfo? ReadWave(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> header = stackalloc byte[12];
            if (stream.Read(header) != 12 || !header[..4].SequenceEqual("RIFF"u8) || !header[8..].SequenceEqual("WAVE"u8))
                return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            Span<byte> chunk = stackalloc byte[8];
            while (stream.Read(chunk) == 8)
            {
                var size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
                if (chunk[..4].SequenceEqual("fmt "u8) && size >= 16)
                {
                    var fmt = new byte[size];
                    stream.ReadExactly(fmt);
                    format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                    rate = BinaryPrimitives.ReadInt32LittleEndian(fmt.AsSpan(4));
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));
                    if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(24));
                    if (size % 2 == 1) stream.Position++;
                    continue;
                }
                if (chunk[..4].SequenceEqual("data"u8))
                    return format == 0 || stream.Position + size > stream.Length
                        ? null
                        : new WaveInfo(format, channels, rate, bits, stream.Position, size);
                stream.Position += size + size % 2;
            }
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Format 3 is IEEE float; only complete 48 kHz stereo 32-bit files pass.
    /// </summary>
    private static WaveInfo RequireSynchronized(string path) =>
        ReadWave(path) is { Format: 3, Channels: SynchronizedChannels, SampleRate: SynchronizedSampleRate, BitsPerSample: 32 } wave
            ? wave
            : throw new InvalidDataException("A synchronized recording is not a complete 48 kHz stereo float WAV file.");

    /// <summary>
    /// Copies the part of a file that overlaps the block. Example: block 0 to 8192, file starting
    /// at 5000 with 10000 frames: frames 5000 to 8191 are read from data offset 0 into buffer
    /// offset 40000.
    /// </summary>
    private static void CopyOverlap(FileStream stream, WaveInfo wave, long startFrame, long blockStart, int blockFrames, byte[] buffer)
    {
        const int frameBytes = SynchronizedChannels * sizeof(float);
        var first = Math.Max(blockStart, startFrame);
        var last = Math.Min(blockStart + blockFrames, startFrame + wave.Frames);
        if (last <= first) return;
        stream.Position = wave.DataOffset + (first - startFrame) * frameBytes;
        stream.ReadExactly(buffer, (int)(first - blockStart) * frameBytes, (int)(last - first) * frameBytes);
    }

    /// <summary>
    /// Builds the 44-byte canonical header. The RIFF size is the data size plus 36, and both sizes
    /// are capped at uint.MaxValue. For stereo float, the block align is 8 and the byte rate is
    /// 384000.
    /// </summary>
    private static byte[] WaveHeader(int sampleRate, int channels, int bitsPerSample, int format, long dataBytes)
    {
        var header = new byte[WaveHeaderBytes];
        var blockAlign = channels * bitsPerSample / 8;
        "RIFF"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)Math.Min(uint.MaxValue, dataBytes + 36));
        "WAVEfmt "u8.CopyTo(header.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(20), (short)format);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(22), (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), sampleRate * blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(32), (short)blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(34), (short)bitsPerSample);
        "data"u8.CopyTo(header.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(40), (uint)Math.Min(uint.MaxValue, dataBytes));
        return header;
    }
}

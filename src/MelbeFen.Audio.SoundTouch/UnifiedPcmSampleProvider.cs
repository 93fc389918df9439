/*
 * Streams a normalized float PCM track from disk as an NAudio sample provider, optionally mixing
 * in stems and a recording placed at a start frame, then time-stretching and pitch-shifting
 * through SoundTouch. Each Read pulls blocks of up to 4096 frames through ReadSourceFrames. That
 * step mixes every audible lane into a shared input buffer, and normalization, a seven-band
 * equalizer, volume and master pan are applied afterwards. When speed is 1 and the pitch offset is
 * zero, the processor is bypassed and source frames are copied straight out. Setters, Seek, Read
 * and Dispose all take one lock; only the output peaks are read without it.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NAudio.Dsp;
using NAudio.Wave;
using SoundTouch;

namespace MelbeFen.Audio.SoundTouch;

public sealed class UnifiedPcmSampleProvider : ISampleProvider, IDisposable
{
    /// <summary>
    /// Serializes Read with every setter, Seek and Dispose, so mix, processing and stream positions
    /// never change in the middle of a block.
    /// </summary>
    private readonly object _gate = new();
    private readonly NormalizedAudioFile _audio;
    private readonly FileStream _stream;
    private readonly FileStream[] _stemStreams;
    private readonly NormalizedAudioFile[] _stems;
    private readonly NormalizedAudioFile? _recording;
    private readonly FileStream? _recordingStream;
    private readonly long _recordingStartFrame;
    private const int InputFrames = 4096;
    private readonly SoundTouchProcessor _processor = new();
    /// <summary>
    /// Accumulator for one block of mixed source frames: each ReadSourceFrames call clears it, then
    /// adds the main track, stems and recording into it before it goes to the processor or the
    /// output.
    /// </summary>
    private readonly float[] _input = new float[InputFrames * NormalizedAudioImporter.Channels];
    /// <summary>
    /// Scratch byte buffer reused in turn by the main track, each stem and the recording; each read
    /// is converted and consumed before the next lane overwrites it.
    /// </summary>
    private readonly byte[] _inputBytes = new byte[InputFrames * NormalizedAudioImporter.BytesPerFrame];
    private StemMixSettings[] _stemMix;
    private double _speed = 1.0;
    private int _semitones;
    private int _cents;
    private bool _recordingEnabled;
    private StemMixSettings _recordingMix = new(Volume: 100, Pan: 0, Muted: false, Solo: false, Gain: 1.0);
    private bool _muted;
    private float _volume = 1f;
    private bool _mainMixConfigured;
    private StemMixSettings _mainMix = new(Volume: 100, Pan: 0, Muted: false, Solo: false, Gain: 1.0);
    private bool _stemsEnabled;
    private double _masterPan;
    private float _normalizationGain = 1f;
    private bool _equalizerEnabled;
    private double[] _equalizerGains = new double[7];
    private BiQuadFilter[][] _equalizerFilters = [];
    /// <summary>
    /// Next source frame to be read from disk; in the stretched path it runs ahead of what has been
    /// heard by whatever SoundTouch still buffers.
    /// </summary>
    private long _sourceFrame;
    /// <summary>
    /// Estimated source position of the output so far; fractional because stretched output advances
    /// it by frames times speed.
    /// </summary>
    private double _renderedFrame;
    /// <summary>
    /// Set once the processor has been flushed after the last source block, so Read can tell the
    /// draining phase from the end.
    /// </summary>
    private bool _flushed;
    private bool _ended;
    private float _leftOutputPeak;
    private float _rightOutputPeak;

    public UnifiedPcmSampleProvider(NormalizedAudioFile audio)
        : this(audio, [])
    {
    }

    public UnifiedPcmSampleProvider(NormalizedAudioFile audio, IReadOnlyList<NormalizedAudioFile> stems, NormalizedAudioFile? recording = null, long recordingStartFrame = 0)
    {
        _audio = audio;
        // Each lane gets its own random-access stream so its position can be set independently on
        // every block.
        _stream = new FileStream(audio.PcmPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
        _stems = [.. stems];
        // All lanes must share the main track's sample rate and channel count because they are
        // summed sample for sample into one buffer.
        if (_stems.Any(stem => stem.SampleRate != audio.SampleRate || stem.Channels != audio.Channels))
            throw new InvalidDataException("Stem format does not match the source track.");
        _stemStreams = _stems.Select(stem => new FileStream(stem.PcmPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess)).ToArray();
        _recording = recording;
        if (_recording is not null && (_recording.SampleRate != audio.SampleRate || _recording.Channels != audio.Channels))
            throw new InvalidDataException("Recording format does not match the source track.");
        _recordingStream = _recording is null ? null : new FileStream(_recording.PcmPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
        _recordingStartFrame = recordingStartFrame;
        _stemMix = _stems.Select(_ => new StemMixSettings(100, 0, false, false, 1)).ToArray();
        // WaveFormat must be set before RebuildEqualizer, which reads its channel count and sample
        // rate to build the filters.
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(audio.SampleRate, audio.Channels);
        _processor.SampleRate = audio.SampleRate;
        _processor.Channels = audio.Channels;
        RebuildEqualizer();
        ApplyProcessing();
    }

    public WaveFormat WaveFormat { get; }
    public (float Left, float Right) OutputPeaks => (Volatile.Read(ref _leftOutputPeak), Volatile.Read(ref _rightOutputPeak));
    public long FrameCount => _audio.FrameCount;
    public bool IsEnded { get { lock (_gate) return _ended; } }
    public long PositionFrames
    {
        get
        {
            // Reports how far the source has been fed, which in the stretched path includes frames
            // still inside the processor; RenderedPositionFrames estimates what has actually been
            // output.
            lock (_gate) return Math.Min(_sourceFrame, FrameCount);
        }
    }
    public long RenderedPositionFrames
    {
        get
        {
            lock (_gate) return (long)Math.Clamp(_renderedFrame, 0, FrameCount);
        }
    }

    public void SetStemMix(bool enabled, IReadOnlyList<StemMixSettings> settings)
    {
        // The count check runs before the lock, so a mismatched list throws without changing any
        // state.
        if (settings.Count != _stems.Length)
            throw new ArgumentException("Stem setting count does not match loaded stems.", nameof(settings));
        lock (_gate)
        {
            _stemsEnabled = enabled;
            // Copied to a private array so later edits to the caller's list do not affect mixing.
            _stemMix = settings.ToArray();
        }
    }

    public void SetMainMix(StemMixSettings settings)
    {
        lock (_gate)
        {
            _mainMix = settings;
            _mainMixConfigured = true;
        }
    }

    public void SetRecordingMix(bool enabled, StemMixSettings settings)
    {
        lock (_gate)
        {
            // Enabling has no effect when no recording was loaded.
            _recordingEnabled = enabled && _recording is not null;
            _recordingMix = settings;
        }
    }

    public void SetMasterPan(double pan)
    {
        lock (_gate) _masterPan = Math.Clamp(pan, -1, 1);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            if (_ended) return 0;
            int channels = WaveFormat.Channels;
            // Trims the request to whole frames; for example, 1025 samples in stereo becomes 1024.
            count -= count % channels;
            if (UsesNeutralProcessing)
                return ReadWithoutTimeStretch(buffer, offset, count, channels);
            int written = 0;
            // Each pass drains processed output first, feeds another source block only when none
            // is ready, flushes once after the source runs out, and ends when even the flush
            // yields nothing.
            while (written < count)
            {
                var destination = buffer.AsSpan(offset + written, count - written);
                int maximumFrames = Math.Min(InputFrames, destination.Length / channels);
                int received = _processor.ReceiveSamples(ref destination, maximumFrames);
                if (received > 0)
                {
                    int produced = received * channels;
                    // Gain and equalizer run on the processed output, after stretching, so the
                    // filters see the sample rate the listener hears.
                    ApplyGainAndEqualizer(destination[..produced]);
                    written += produced;
                    // Output frames are scaled by speed to approximate source frames: at speed 2,
                    // 100 output frames advance the rendered position by 200.
                    _renderedFrame = Math.Min(FrameCount, _renderedFrame + received * _speed);
                }
                else if (_sourceFrame < FrameCount)
                {
                    int read = (int)Math.Min(InputFrames, FrameCount - _sourceFrame);
                    int bytes = read * NormalizedAudioImporter.BytesPerFrame;
                    ReadSourceFrames(_sourceFrame, read, bytes);
                    _processor.PutSamples(_input.AsSpan(0, read * channels), read);
                    _sourceFrame += read;
                }
                else if (!_flushed)
                {
                    _processor.Flush();
                    _flushed = true;
                }
                else
                {
                    _ended = true;
                    break;
                }
            }
            UpdateOutputPeaks(buffer.AsSpan(offset, written), channels);
            return written;
        }
    }

    /// <summary>
    /// Bypass is chosen only for exactly unity speed and zero pitch; any other value, even a tiny
    /// one, routes through SoundTouch.
    /// </summary>
    private bool UsesNeutralProcessing => _speed == 1 && _semitones == 0 && _cents == 0;

    private int ReadWithoutTimeStretch(float[] buffer, int offset, int count, int channels)
    {
        int produced = 0;
        while (produced < count)
        {
            int frames = Math.Min(InputFrames, (count - produced) / channels);
            // Limits the block to the frames left in the track; zero or fewer means the source is
            // exhausted and the stream is marked ended.
            int available = (int)Math.Min(frames, FrameCount - _sourceFrame);
            if (available <= 0)
            {
                _ended = true;
                break;
            }
            int samples = available * channels;
            ReadSourceFrames(_sourceFrame, available, available * NormalizedAudioImporter.BytesPerFrame);
            _input.AsSpan(0, samples).CopyTo(buffer.AsSpan(offset + produced, samples));
            _sourceFrame += available;
            // Without stretching, rendered and source positions stay equal.
            _renderedFrame = _sourceFrame;
            produced += samples;
        }
        ApplyGainAndEqualizer(buffer.AsSpan(offset, produced));
        UpdateOutputPeaks(buffer.AsSpan(offset, produced), channels);
        // Marks the end as soon as the last frame is delivered, so the next Read returns 0
        // immediately.
        if (_sourceFrame >= FrameCount) _ended = true;
        return produced;
    }

    /// <summary>
    /// Records the largest absolute sample per side for this call only, not a running maximum; for
    /// mono the right peak mirrors the left.
    /// </summary>
    private void UpdateOutputPeaks(ReadOnlySpan<float> samples, int channels)
    {
        float left = 0, right = 0;
        for (int i = 0; i < samples.Length; i += channels)
        {
            left = Math.Max(left, Math.Abs(samples[i]));
            if (channels > 1) right = Math.Max(right, Math.Abs(samples[i + 1]));
            else right = left;
        }
        Volatile.Write(ref _leftOutputPeak, left);
        Volatile.Write(ref _rightOutputPeak, right);
    }

    private void ReadSourceFrames(long frame, int framesToRead, int bytesToRead)
    {
        // A soloed recording counts as a solo, so it can silence unsoloed lanes too.
        bool recordingSolo = _recordingEnabled && _recordingMix.Solo;
        if (!_stemsEnabled)
        {
            _input.AsSpan(0, framesToRead * WaveFormat.Channels).Clear();
            // Until SetMainMix is called, this path uses a neutral mix; the stems path uses
            // _mainMix directly.
            var mix = _mainMixConfigured ? _mainMix : new StemMixSettings(100, 0, false, false, 1);
            bool anySolo = mix.Solo | recordingSolo;
            // A lane is heard when it is not muted and either nothing is soloed or it is soloed
            // itself.
            if (!mix.Muted && (!anySolo || mix.Solo))
            {
                _stream.Position = frame * NormalizedAudioImporter.BytesPerFrame;
                _stream.ReadExactly(_inputBytes.AsSpan(0, bytesToRead));
                var loaded = MemoryMarshal.Cast<byte, float>(_inputBytes.AsSpan(0, bytesToRead));
                ApplyLaneMix(loaded, mix);
                loaded.CopyTo(_input);
            }
            MixRecording(frame, framesToRead, anySolo);
            return;
        }

        _input.AsSpan(0, framesToRead * WaveFormat.Channels).Clear();
        // Solo is global across the main track, the stems and the recording: if any one is soloed,
        // every unsoloed lane is skipped.
        bool anyStemSolo = _mainMix.Solo || _stemMix.Any(setting => setting.Solo) | recordingSolo;
        // The main track and each stem are clipped to their own frame counts, so a shorter lane
        // adds silence past its end rather than reading beyond its file.
        if (!_mainMix.Muted && (!anyStemSolo || _mainMix.Solo) && frame < _audio.FrameCount)
        {
            int bytes = (int)Math.Min(framesToRead, _audio.FrameCount - frame) * NormalizedAudioImporter.BytesPerFrame;
            _stream.Position = frame * NormalizedAudioImporter.BytesPerFrame;
            _stream.ReadExactly(_inputBytes.AsSpan(0, bytes));
            var loaded = MemoryMarshal.Cast<byte, float>(_inputBytes.AsSpan(0, bytes));
            ApplyLaneMix(loaded, _mainMix);
            for (int i = 0; i < loaded.Length; i++) _input[i] += loaded[i];
        }
        for (int index = 0; index < _stemStreams.Length; index++)
        {
            var setting = _stemMix[index];
            if (setting.Muted || anyStemSolo && !setting.Solo) continue;
            if (frame >= _stems[index].FrameCount) continue;
            int bytes = (int)Math.Min(framesToRead, _stems[index].FrameCount - frame) * NormalizedAudioImporter.BytesPerFrame;
            _stemStreams[index].Position = frame * NormalizedAudioImporter.BytesPerFrame;
            _stemStreams[index].ReadExactly(_inputBytes.AsSpan(0, bytes));
            var loaded = MemoryMarshal.Cast<byte, float>(_inputBytes.AsSpan(0, bytes));
            // Same constant-power pan law as ApplyLaneMix, computed here as gains added into the
            // accumulator instead of scaling in place.
            double radians = (Math.Clamp(setting.Pan, -1, 1) + 1) * Math.PI / 4;
            float left = (float)(Math.Cos(radians) * Math.Sqrt(2) * Math.Clamp(setting.Volume / 100, 0, 1) * Math.Max(0, setting.Gain));
            float right = (float)(Math.Sin(radians) * Math.Sqrt(2) * Math.Clamp(setting.Volume / 100, 0, 1) * Math.Max(0, setting.Gain));
            for (int i = 0; i < loaded.Length; i += 2)
            {
                _input[i] += loaded[i] * left;
                _input[i + 1] += loaded[i + 1] * right;
            }
        }
        MixRecording(frame, framesToRead, anyStemSolo);
    }

    private void MixRecording(long frame, int framesToRead, bool anySolo)
    {
        // The recording is skipped when disabled, missing, muted, or when another lane is soloed
        // and it is not.
        if (!_recordingEnabled || _recording is null || _recordingStream is null || _recordingMix.Muted || anySolo && !_recordingMix.Solo) return;
        long sourceEnd = frame + framesToRead;
        long recordingEnd = _recordingStartFrame + _recording.FrameCount;
        if (sourceEnd <= _recordingStartFrame || frame >= recordingEnd) return;
        long destinationStart = Math.Max(frame, _recordingStartFrame);
        // Worked overlap: frame 1000 with 4096 frames and a recording from 3000 lasting 10000
        // frames gives 2096 overlap frames, written at block offset 2000 from recording frame 0.
        int overlapFrames = checked((int)(Math.Min(sourceEnd, recordingEnd) - destinationStart));
        int destinationOffset = checked((int)(destinationStart - frame));
        long recordingFrame = destinationStart - _recordingStartFrame;
        int byteCount = overlapFrames * NormalizedAudioImporter.BytesPerFrame;
        _recordingStream.Position = recordingFrame * NormalizedAudioImporter.BytesPerFrame;
        _recordingStream.ReadExactly(_inputBytes.AsSpan(0, byteCount));
        var loaded = MemoryMarshal.Cast<byte, float>(_inputBytes.AsSpan(0, byteCount));
        ApplyLaneMix(loaded, _recordingMix);
        var destination = _input.AsSpan(destinationOffset * WaveFormat.Channels, loaded.Length);
        for (int i = 0; i < loaded.Length; i++) destination[i] += loaded[i];
    }

    private static void ApplyLaneMix(Span<float> samples, StemMixSettings setting)
    {
        if (setting.Muted) { samples.Clear(); return; }
        // Constant-power pan: pan -1 gives gains 1.414 and 0, pan 0 gives 1 and 1, and pan 1 gives
        // 0 and 1.414. Samples are treated as interleaved stereo pairs.
        double radians = (Math.Clamp(setting.Pan, -1, 1) + 1) * Math.PI / 4;
        // Volume is a percentage clamped to 0..1 and multiplied by a non-negative gain; for
        // example, volume 50 with gain 2 gives level 1.
        double level = Math.Clamp(setting.Volume / 100, 0, 1) * Math.Max(0, setting.Gain);
        float left = (float)(Math.Cos(radians) * Math.Sqrt(2) * level);
        float right = (float)(Math.Sin(radians) * Math.Sqrt(2) * level);
        for (int i = 0; i < samples.Length; i += 2) { samples[i] *= left; samples[i + 1] *= right; }
    }

    public void Seek(long frame)
    {
        lock (_gate)
        {
            // Clamped to the track, so a seek past the end leaves the position at FrameCount.
            _sourceFrame = Math.Clamp(frame, 0, FrameCount);
            _renderedFrame = _sourceFrame;
            // Discards audio still queued in the processor so output after the seek starts at the
            // new frame; the flush and end flags reset so the read loop can start again.
            _processor.Clear();
            _flushed = false;
            _ended = false;
            // Reapplies the current tempo and pitch to the cleared processor.
            ApplyProcessing();
        }
    }

    public void SetProcessing(double speed, int semitones, int cents)
    {
        lock (_gate)
        {
            _speed = speed;
            _semitones = semitones;
            _cents = cents;
            ApplyProcessing();
        }
    }

    public void SetVolume(double volume, bool muted)
    {
        lock (_gate)
        {
            // Volume is a percentage: 50 becomes 0.5 and values above 100 clamp to 1.
            _volume = (float)Math.Clamp(volume / 100.0, 0, 1);
            _muted = muted;
        }
    }

    public void SetNormalization(double gain, bool enabled)
    {
        // Disabled normalization means unity gain; a negative gain clamps to 0, which silences
        // output.
        lock (_gate) _normalizationGain = enabled ? (float)Math.Max(0, gain) : 1;
    }

    public void SetEqualizer(bool enabled, IReadOnlyList<double> gains)
    {
        if (gains.Count != 7) throw new ArgumentException("The equalizer requires seven gain values.", nameof(gains));
        lock (_gate)
        {
            _equalizerEnabled = enabled;
            _equalizerGains = [.. gains.Select(gain => Math.Clamp(gain, -12, 12))];
            // Rebuilt on every call, even when disabled, so a later enable uses the current gains;
            // this also resets filter state.
            RebuildEqualizer();
        }
    }

    private void ApplyProcessing()
    {
        _processor.Tempo = _speed;
        // Cents are added as a fraction of a semitone: 2 semitones and -50 cents give a shift of
        // 1.5.
        _processor.PitchSemiTones = _semitones + _cents / 100.0;
    }

    /// <summary>
    /// Order per sample: normalization, then the channel's equalizer chain, then volume or mute,
    /// then master pan. The pan uses the same constant-power law as the lanes, indexed by channel.
    /// </summary>
    private void ApplyGainAndEqualizer(Span<float> samples)
    {
        float gain = _muted ? 0 : _volume;
        double radians = (_masterPan + 1) * Math.PI / 4;
        float[] masterGain = [(float)(Math.Cos(radians) * Math.Sqrt(2)), (float)(Math.Sin(radians) * Math.Sqrt(2))];
        for (int i = 0; i < samples.Length; i++)
        {
            float sample = samples[i] * _normalizationGain;
            if (_equalizerEnabled)
            {
                foreach (var filter in _equalizerFilters[i % WaveFormat.Channels])
                    sample = filter.Transform(sample);
            }
            samples[i] = sample * gain * masterGain[i % WaveFormat.Channels];
        }
    }

    /// <summary>
    /// Builds one chain of seven peaking filters for each channel, with Q of 1, at fixed centre
    /// frequencies. Each channel has its own filter state, so interleaved samples from one channel
    /// do not disturb the other.
    /// </summary>
    private void RebuildEqualizer()
    {
        float[] frequencies = [60, 150, 400, 1000, 2400, 6000, 14000];
        _equalizerFilters = Enumerable.Range(0, WaveFormat.Channels)
            .Select(_ => frequencies.Select((frequency, index) =>
                BiQuadFilter.PeakingEQ(WaveFormat.SampleRate, frequency, 1, (float)_equalizerGains[index])).ToArray())
            .ToArray();
    }

    /// <summary>
    /// Taken under the lock so the streams cannot be closed while a Read is using them.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _processor.Clear();
            _stream.Dispose();
            foreach (var stream in _stemStreams) stream.Dispose();
            _recordingStream?.Dispose();
        }
    }
}

/// <summary>
/// Volume is a percentage, Pan runs from -1 to 1, and Gain is a multiplier; all are clamped where
/// they are applied.
/// </summary>
public readonly record struct StemMixSettings(double Volume = 100, double Pan = 0, bool Muted = false, bool Solo = false, double Gain = 1);

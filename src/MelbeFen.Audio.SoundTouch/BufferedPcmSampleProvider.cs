using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using MelbeFen.Core;
using NAudio.Wave;

namespace MelbeFen.Audio.SoundTouch;

/// <summary>
/// Keeps the audio callback independent of SoundTouch and mixer work. A dedicated producer owns
/// those allocation-free transforms, so a slow block is absorbed by the ring instead of glitching.
/// </summary>
public sealed class BufferedPcmSampleProvider : ISampleProvider, IDisposable
{
    private readonly UnifiedPcmSampleProvider _source;
    private readonly float[] _ring;
    private readonly float[] _producerBuffer;
    private readonly Task _producerTask;
    private readonly AutoResetEvent _wake = new(false);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly object _producerGate = new();
    private readonly ConcurrentQueue<PlaybackRateTransition> _playbackRateTransitions = [];
    private readonly Action? _beforeBufferPublication;
    /// <summary>
    /// Read and written counters only grow, counting interleaved samples. Their difference is the
    /// queued amount, and each indexes the ring modulo its length.
    /// </summary>
    private long _readSamples; private long _writtenSamples; private long _playbackBaseFrame;
    private long _playbackReadMarker; private double _playbackRate; private long _underrunCount;
    private long _processingRevision;
    private long _clockTimestamp; private long _clockFrame; private double _clockRate;
    private float _currentGain = 1, _targetGain = 1;
    private int _disposed, _productionEnded;
    /// <summary>
    /// Frames per producer read. The ring always holds at least two such chunks.
    /// </summary>
    private const int ProducerFrames = 8192;
    private readonly record struct PlaybackRateTransition(long SampleMarker, double PlaybackRate);

    public BufferedPcmSampleProvider(
        UnifiedPcmSampleProvider source,
        int bufferMilliseconds = 750,
        double playbackRate = 1) : this(source, bufferMilliseconds, playbackRate, null)
    {
    }

    internal BufferedPcmSampleProvider(
        UnifiedPcmSampleProvider source,
        int bufferMilliseconds,
        double playbackRate,
        Action? beforeBufferPublication)
    {
        _beforeBufferPublication = beforeBufferPublication;
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _playbackRate = ValidatePlaybackRate(playbackRate);
        WaveFormat = source.WaveFormat;
        // Capacity in frames, with the buffer clamped to 250..5000 ms and a floor of 16384 frames.
        // At 48 kHz and 750 ms this gives 36000 frames, or 72000 floats in stereo.
        var capacity = Math.Max(
            ProducerFrames * 2,
            WaveFormat.SampleRate * Math.Clamp(bufferMilliseconds, 250, 5_000) / 1_000);
        _ring = new float[capacity * WaveFormat.Channels];
        _producerBuffer = new float[ProducerFrames * WaveFormat.Channels];
        // Heard position starts wherever the source currently stands.
        _playbackBaseFrame = source.PositionFrames;
        // LongRunning gives the producer a dedicated thread rather than a pool thread.
        _producerTask = Task.Factory.StartNew(
            Produce, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public WaveFormat WaveFormat { get; }
    /// <summary>Source audio currently being heard, independent of AudioEngine or capture.</summary>
    public long PositionFrames
    {
        get
        {
            // Frames copied out since the last rate boundary, scaled by that rate. For example,
            // 96000 stereo samples at rate 1.5 are 48000 frames, so the position is 72000 source
            // frames past the base.
            var renderedSourceFrames = Math.Max(
                0,
                Volatile.Read(ref _readSamples) - Volatile.Read(ref _playbackReadMarker)) /
                WaveFormat.Channels;
            var paceHeardFrames = (long)Math.Round(
                renderedSourceFrames * Volatile.Read(ref _playbackRate));
            return _playbackBaseFrame + paceHeardFrames;
        }
    }
    /// <summary>
    /// True only once the producer saw the source end and the reader drained the ring.
    /// </summary>
    public bool IsEnded => Volatile.Read(ref _productionEnded) != 0 && BufferedSamples == 0;
    public int BufferedSamples => (int)Math.Min(int.MaxValue,
        Math.Max(0, Volatile.Read(ref _writtenSamples) - Volatile.Read(ref _readSamples)));
    internal long ProcessingRevision => Interlocked.Read(ref _processingRevision);
    internal bool HasPendingPlaybackRateChanges => !_playbackRateTransitions.IsEmpty;
    public long UnderrunCount => Interlocked.Read(ref _underrunCount);

    public int Read(float[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // After Dispose, returning 0 signals end of stream to the output.
        if (Volatile.Read(ref _disposed) != 0) return 0;
        // Trims the count to whole frames so a frame is never split between calls.
        count -= count % WaveFormat.Channels;
        var readMarker = Volatile.Read(ref _readSamples);
        // Transitions are applied before the clock update so the new anchor carries the new rate.
        ApplyPlaybackRateTransitions(readMarker);
        UpdatePlaybackClock(
            Stopwatch.GetTimestamp(),
            PositionFrames,
            Volatile.Read(ref _playbackRate));
        var producerEnded = Volatile.Read(ref _productionEnded) != 0;
        var read = Volatile.Read(ref _readSamples);
        var available = Math.Max(0, Volatile.Read(ref _writtenSamples) - read);
        var toCopy = (int)Math.Min(count, available);
        // On underrun the full count of silence is returned so the output keeps running. A zero
        // return signals end only after production has ended.
        if (toCopy == 0)
        {
            if (producerEnded) return 0;
            Array.Clear(buffer, offset, count);
            Interlocked.Increment(ref _underrunCount);
            _wake.Set();
            return count;
        }
        CopyFromRing(read, buffer.AsSpan(offset, toCopy));
        ApplyVolume(buffer.AsSpan(offset, toCopy));
        // The read counter is published only after the copy, so the producer cannot overwrite
        // samples still being read.
        Volatile.Write(ref _readSamples, read + toCopy);
        _wake.Set();
        // A short copy is padded with silence and counted as an underrun.
        if (toCopy < count && !producerEnded)
        {
            Array.Clear(buffer, offset + toCopy, count - toCopy);
            Interlocked.Increment(ref _underrunCount);
            return count;
        }
        return toCopy;
    }

    /// <summary>
    /// Maps a Windows high-resolution timestamp to the source frame being heard now. The anchor is
    /// rewritten only when pacing changes, so concurrent UI/Spectre readers never need a mutable lock.
    /// </summary>
    public bool TryGetPositionFrames(long timestamp, long timestampFrequency, out long frame)
    {
        if (timestampFrequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
        // Re-reading the timestamp detects an anchor rewritten mid-read. After three such
        // attempts, or with no anchor (timestamp 0), this returns false.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var observedTimestamp = Volatile.Read(ref _clockTimestamp);
            if (observedTimestamp == 0)
                break;
            var observedFrame = Volatile.Read(ref _clockFrame);
            var observedRate = Volatile.Read(ref _clockRate);
            if (observedTimestamp != Volatile.Read(ref _clockTimestamp))
                continue;
            frame = EstimatePositionFrames(
                observedFrame,
                observedTimestamp,
                timestamp,
                timestampFrequency,
                WaveFormat.SampleRate,
                observedRate);
            return true;
        }
        frame = 0;
        return false;
    }

    /// <summary>
    /// Suspend and resume session metadata only report true wall time. Clearing the render marker
    /// prevents that gap from stretching one buffered interval across all delayed captures.
    /// </summary>
    public void InvalidatePlaybackClock() =>
        Volatile.Write(ref _clockTimestamp, 0);

    /// <summary>
    /// Converts one high-resolution timestamp into a source frame using the current pacing clock.
    /// </summary>
    public static long EstimatePositionFrames(
        long anchorFrame,
        long anchorTimestamp,
        long timestamp,
        long timestampFrequency,
        int sampleRate,
        double playbackRate)
    {
        if (timestampFrequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        playbackRate = ValidatePlaybackRate(playbackRate);
        // For example, 0.5 s after the anchor at 48 kHz and rate 1.25 gives 30000 frames past the
        // anchor. A timestamp earlier than the anchor gives a negative offset.
        var elapsedSeconds = (timestamp - anchorTimestamp) / (double)timestampFrequency;
        var sourceFrames = elapsedSeconds * sampleRate * playbackRate;
        return anchorFrame + (long)Math.Round(sourceFrames);
    }
    /// <summary>
    /// Volume 0..100 maps to gain 0..1. The change is ramped in on the next Read.
    /// </summary>
    public void SetVolume(double volume, bool muted) =>
        Volatile.Write(ref _targetGain,
            muted ? 0 : (float)Math.Clamp(volume / 100d, 0d, 1d));
    /// <summary>
    /// Sets current and target gain together so the first Read starts at this gain without a ramp.
    /// </summary>
    internal void InitializeVolume(double volume, bool muted)
    {
        var gain = muted ? 0f : (float)Math.Clamp(volume / 100d, 0d, 1d);
        Volatile.Write(ref _currentGain, gain);
        Volatile.Write(ref _targetGain, gain);
    }
    public void Seek(long frame)
    {
        // Runs under the gate so the producer is not mid-read while the source seeks and the
        // counters reset.
        lock (_producerGate) ResetAt(frame);
        _wake.Set();
    }

    /// <summary>
    /// Mutates the producer-owned source stage while no sample is being decoded or mixed, then advances
    /// the generation. Rebuilding discards every queued sample because it may have come from that stage.
    /// </summary>
    public void Update(Action<UnifiedPcmSampleProvider> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        lock (_producerGate)
        {
            // Captured before the update so the rebuilt source resumes at the frame being heard.
            var current = PositionFrames;
            update(_source);
            ResetAt(current);
        }
        _wake.Set();
    }

    /// <summary>
    /// Updates only mixer controls whose values do not alter sample placement. Queued PCM therefore
    /// remains valid; subsequently produced mixes use the new weights.
    /// </summary>
    public void UpdateMixer(Action<UnifiedPcmSampleProvider> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        lock (_producerGate)
        {
            update(_source);
        }
        _wake.Set();
    }

    /// <summary>
    /// Updates samples that were already produced by an earlier tempo setting. A changed playback
    /// rate records a source-frame boundary in the same producer transition as the processing
    /// change; that boundary retains elapsed source time while pacing subsequent samples.
    /// </summary>
    public void UpdateProcessing(double playbackRate, Action<UnifiedPcmSampleProvider> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        playbackRate = ValidatePlaybackRate(playbackRate);
        lock (_producerGate)
        {
            Interlocked.Increment(ref _processingRevision);
            update(_source);
            // The marker is the written count at this moment. Samples already queued keep the old
            // pacing until the reader reaches it.
            _playbackRateTransitions.Enqueue(new PlaybackRateTransition(
                Volatile.Read(ref _writtenSamples), playbackRate));
        }
        _wake.Set();
    }

    /// <summary>
    /// Start the session clock only after a modest amount of audio is queued.
    /// </summary>
    public bool Prime(TimeSpan minimum, TimeSpan timeout)
    {
        // Converted to interleaved samples and capped at half the ring. For example, 200 ms at 48
        // kHz stereo requires 19200 samples.
        var required = Math.Clamp(
            (long)(minimum.TotalSeconds * WaveFormat.SampleRate * WaveFormat.Channels),
            0L, _ring.Length / 2);
        bool Ready() => Volatile.Read(ref _productionEnded) != 0 || BufferedSamples >= required;
        var deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);
        // Blocks the caller, polling every 5 ms and waking the producer. Returns false if the
        // deadline passes first.
        while (!Ready() && Stopwatch.GetTimestamp() < deadline)
        {
            _wake.Set();
            Thread.Sleep(5);
        }
        return Ready();
    }

    public void Dispose()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _shutdown.Cancel();
        _wake.Set();
        // Waits for the producer to exit before disposing the event it waits on.
        try { _producerTask.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        _wake.Dispose();
        _shutdown.Dispose();
    }

    private void Produce()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            while (!_shutdown.IsCancellationRequested)
            {
                // Reads only when a whole producer chunk fits. After the source ends, it idles
                // until a seek or update clears the end flag.
                var free = _ring.Length - BufferedSamples;
                if (free < _producerBuffer.Length || Volatile.Read(ref _productionEnded) != 0)
                {
                    _wake.WaitOne(50);
                    continue;
                }
                int produced;
                lock (_producerGate)
                {
                    produced = _source.Read(_producerBuffer, 0, Math.Min(_producerBuffer.Length, free));
                    if (produced > 0)
                    {
                        // Runs before the new samples become visible to the reader.
                        _beforeBufferPublication?.Invoke();
                        var write = Volatile.Read(ref _writtenSamples);
                        CopyToRing(write, _producerBuffer.AsSpan(0, produced));
                        // Publish only after the samples are in the ring. The real-time reader never
                        // observes a half-written queue entry.
                        Volatile.Write(ref _writtenSamples, write + produced);
                    }
                    // Set under the gate so it stays ordered with ResetAt clearing the flag.
                    if (_source.IsEnded) Volatile.Write(ref _productionEnded, 1);
                }
                // Backs off when the source gave nothing but has not ended.
                if (produced == 0) _wake.WaitOne(25);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }
    private void ResetAt(long frame)
    {
        // Queued samples are about to be discarded, so pending rates take effect at once.
        while (_playbackRateTransitions.TryDequeue(out var transition))
            Volatile.Write(ref _playbackRate, transition.PlaybackRate);
        Volatile.Write(ref _productionEnded, 0);
        _source.Seek(frame);
        var read = Volatile.Read(ref _readSamples);
        // Drops queued audio by moving the written counter back to the read counter instead of
        // zeroing both.
        Volatile.Write(ref _writtenSamples, read);
        Volatile.Write(ref _readSamples, read);
        Volatile.Write(ref _playbackReadMarker, read);
        Interlocked.Exchange(ref _playbackBaseFrame, frame);
        // TryGetPositionFrames returns false until the next Read publishes an anchor.
        InvalidatePlaybackClock();
    }

    /// <summary>
    /// Advances pacing baseline immediately before copying a queued sample whose processing rate
    /// differs from the current rate. This keeps completed source work from acquiring the new
    /// playback rate merely because it had not been copied to the loudspeaker yet.
    /// </summary>
    private void ApplyPlaybackRateTransitions(long readMarker)
    {
        // A transition applies once the reader has consumed every sample produced before it.
        while (_playbackRateTransitions.TryPeek(out var transition)
            && transition.SampleMarker <= readMarker)
        {
            // Peek-then-dequeue keeps reads and seek draining independent. Each marker is processed
            // by only the thread that removes it.
            if (!_playbackRateTransitions.TryDequeue(out transition))
                continue;
            var previousReadMarker = Volatile.Read(ref _playbackReadMarker);
            var baseFrame = Interlocked.Read(ref _playbackBaseFrame);
            var previousRate = Volatile.Read(ref _playbackRate);
            // For example, a marker 96000 stereo samples past the previous one is 48000 frames. At
            // an old rate of 0.5 the base advances 24000 frames.
            var renderedSourceFrames = Math.Max(
                0,
                transition.SampleMarker - previousReadMarker) / WaveFormat.Channels;
            var elapsedHeardFrames = (long)Math.Round(
                renderedSourceFrames * previousRate);
            Interlocked.Exchange(
                ref _playbackBaseFrame,
                baseFrame + elapsedHeardFrames);
            Volatile.Write(ref _playbackReadMarker, transition.SampleMarker);
            Volatile.Write(ref _playbackRate, transition.PlaybackRate);
        }
    }

    /// <summary>
    /// Publishes an immutable-in-practice anchor after seeks and pacing changes. Position readers use
    /// this anchor rather than comparing discrete callback offsets, so a pitch-only change follows the click.
    /// </summary>
    private void UpdatePlaybackClock(long timestamp, long frame, double playbackRate)
    {
        // The timestamp is the reader fence; write it last.
        Volatile.Write(ref _clockFrame, frame);
        Volatile.Write(ref _clockRate, playbackRate);
        Volatile.Write(ref _clockTimestamp, timestamp);
    }

    private static double ValidatePlaybackRate(double playbackRate)
    {
        if (!double.IsFinite(playbackRate) || playbackRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(playbackRate));
        return playbackRate;
    }

    private void CopyToRing(long position, ReadOnlySpan<float> source)
    {
        // A chunk crossing the ring's end is split and the remainder written from index 0. This
        // relies on a chunk never exceeding the free space.
        var index = (int)(position % _ring.Length);
        var first = Math.Min(source.Length, _ring.Length - index);
        source[..first].CopyTo(_ring.AsSpan(index, first));
        source[first..].CopyTo(_ring);
    }

    private void CopyFromRing(long position, Span<float> destination)
    {
        var index = (int)(position % _ring.Length);
        var first = Math.Min(destination.Length, _ring.Length - index);
        _ring.AsSpan(index, first).CopyTo(destination[..first]);
        _ring.AsSpan(0, destination.Length - first).CopyTo(destination[first..]);
    }

    private void ApplyVolume(Span<float> samples)
    {
        var channels = WaveFormat.Channels;
        var start = Volatile.Read(ref _currentGain);
        var target = Volatile.Read(ref _targetGain);
        // The ramp lasts 5 ms, or 240 frames at 48 kHz, or fewer when the block is shorter.
        var rampSamples = Math.Min(samples.Length / channels,
            Math.Max(1, WaveFormat.SampleRate / 200));
        // The tolerance avoids ramping over float noise.
        if (Math.Abs(target - start) > 0.00001f)
        {
            // Start at the first copied frame.
            var increment = (target - start) / rampSamples;
            for (var frame = 0; frame < rampSamples; frame++)
            {
                start += increment;
                var offset = frame * channels;
                for (var channel = 0; channel < channels; channel++)
                    samples[offset + channel] *= start;
            }
            // Snaps to target so rounding in the increments does not accumulate.
            start = target;
            samples[(rampSamples * channels)..].Multiply(target);
        }
        else if (target != 1f)
        {
            samples.Multiply(target);
        }
        Volatile.Write(ref _currentGain, start);
    }
}

internal static class SampleSpanExtensions
{
    public static void Multiply(this Span<float> samples, float gain)
    {
        for (var i = 0; i < samples.Length; i++) samples[i] *= gain;
    }
}

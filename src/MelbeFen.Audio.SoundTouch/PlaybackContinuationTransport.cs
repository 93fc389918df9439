/*
 * Gates audio reads from wrapped sample providers so that a playback pass can be cut down to a
 * limited budget of output frames. Only reads that no seek, source replacement or shutdown
 * overtook may publish position, processor status and channel peaks. Attach makes a RenderSource
 * active and marks the previous one retired. Each RenderSource.Read goes through the owner's Read,
 * which fixes an allowance under _gate, renders outside it, then releases no more than the
 * allowance still left and zero-fills the rest. _readGate keeps reads, attachment and processor
 * updates from overlapping, and _gate guards the shared fields.
 */
using MelbeFen.Core;
using System;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace MelbeFen.Audio.SoundTouch;

internal sealed class PlaybackContinuationTransport
{
    private readonly object _gate = new();
    /// <summary>
    /// Held across a whole read, Attach and UpdateSource; _gate is taken inside it, and nothing
    /// here takes it while already holding _gate.
    /// </summary>
    private readonly object _readGate = new();
    private readonly PlaybackContinuationLimit _limit;
    private RenderSource? _active;
    private RenderSource? _inFlight;
    /// <summary>
    /// Samples the running read may still release. Seeks, retirement, ending a restricted pass and
    /// a new restriction lower it while the inner read runs, and the read's finally releases the
    /// smaller of this value and what was actually read.
    /// </summary>
    private int _inFlightAllowedSamples;
    /// <summary>
    /// True when the running read got its full count without a reservation, so RestrictCurrentPass
    /// has to reserve it after the fact.
    /// </summary>
    private bool _inFlightWasUnrestricted;
    private long _restrictedTrack;
    private long _frozenEndFrame;
    private long _nextTrack;
    /// <summary>
    /// Bumped by each seek, so a read that overlapped one does not publish its stale post-read
    /// position.
    /// </summary>
    private long _positionRevision;
    private bool _playing;
    /// <summary>
    /// Count of undisposed Mutation tokens; RestrictCurrentPass grants its exemption only when this
    /// is zero.
    /// </summary>
    private int _mutations;
    private double _speed = 1;
    private bool _loopEnabled;
    private long _loopStartMilliseconds;
    private long _loopEndMilliseconds;
    private float _leftOutputPeak;
    private float _rightOutputPeak;
    /// <summary>
    /// Bumped on every peak clear, so a read that started before the clear cannot publish old peaks
    /// afterwards.
    /// </summary>
    private long _outputPeakRevision;

    public PlaybackContinuationTransport(TimeProvider? timeProvider = null)
    {
        _limit = new PlaybackContinuationLimit(timeProvider);
    }

    public bool IsRestricted => _limit.IsRestricted;
    public bool IsBlocked => _limit.IsBlocked;
    public bool IsDraining => _limit.IsBlocked && _limit.CanDrainReservedFrames;
    public (float Left, float Right) OutputPeaks
    {
        get { lock (_gate) return (_leftOutputPeak, _rightOutputPeak); }
    }

    public void ClearOutputPeaksForPlay()
    {
        lock (_gate) ClearOutputPeaksLocked();
    }

    public bool HasPendingRead
    {
        get
        {
            // A read still counts as pending only while it holds a nonzero allowance that the
            // limit will still let drain.
            lock (_gate)
                return _inFlight is not null && _inFlightAllowedSamples > 0 &&
                    _limit.CanDrainReservedFrames;
        }
    }

    /// <summary>
    /// Atomic increment gives concurrent callers distinct ids, starting from 1.
    /// </summary>
    public long NewTrackId() => Interlocked.Increment(ref _nextTrack);

    public RenderSource CreateSource(ISampleProvider source, Func<long> position,
        long frames, long trackId, Func<long>? processingRevision = null,
        Func<bool>? processingStable = null) =>
        new(this, source, position, frames, trackId, processingRevision, processingStable);

    public void Attach(RenderSource source)
    {
        lock (_readGate)
        {
            // Sample processor progress before the continuity source under
            // both gates. A later immutable publication therefore advances the
            // key; an earlier snapshot with an older source stamp cannot graft
            // its opaque status onto that successor source.
            long processingRevision = source.ProcessingRevision();
            bool processingStable = source.ProcessingStable();
            // The callbacks run before _gate is taken, so processor code never runs while holding
            // the state lock.
            long position = source.GetPosition();
            lock (_gate)
            {
                if (ReferenceEquals(_active, source)) return;
                if (_active is not null) _active.Retired = true;
                source.ReportedPosition = position;
                source.ReportedProcessingRevision = processingRevision;
                // Stability is kept only if the revision did not move between the two samples, so
                // a status sampled across a processor change is never reported as stable.
                source.ReportedProcessingStable = processingStable &&
                    source.ProcessingRevision() == processingRevision &&
                    source.ProcessingStable();
                _active = source;
                ClearOutputPeaksLocked();
                // A restricted pass belongs to one track, so attaching a different track ends it.
                if (_limit.IsRestricted && source.TrackId != _restrictedTrack) EndLocked();
            }
        }
    }

    // Serializes processor replacement with WASAPI loop snapshots and resets.
    public void UpdateSource(Action update)
    {
        lock (_readGate) update();
    }

    public void ClearSource()
    {
        lock (_gate)
        {
            ClearOutputPeaksLocked();
            // Unlike Attach, this waits for any read of the old source to finish before the source
            // is dropped.
            if (_active is not null) RetireLocked(_active);
            _active = null;
            _playing = false;
            EndLocked();
        }
    }

    private void RetireLocked(RenderSource source)
    {
        source.Retired = true;
        // Zeroing the allowance means the running read releases nothing. Monitor.Wait gives up
        // _gate, which lets that read's finally clear _inFlight and pulse.
        if (ReferenceEquals(_inFlight, source)) _inFlightAllowedSamples = 0;
        while (ReferenceEquals(_inFlight, source)) Monitor.Wait(_gate);
    }

    public IDisposable? BeginMutation(bool denyWhenRestricted = false, bool endContinuation = false)
    {
        lock (_gate)
        {
            // A null token tells the caller the mutation was refused while restricted.
            if (denyWhenRestricted && _limit.IsRestricted) return null;
            if (endContinuation) EndLocked();
            _mutations++;
            return new Mutation(this);
        }
    }

    public bool CommitPlay(bool continuation = false)
    {
        lock (_gate)
        {
            // A continuation may go on while the limit forbids a fresh start, but nothing plays
            // once the limit is blocked.
            if (_limit.IsBlocked || (!continuation && !_limit.CanStartPlayback))
                return false;
            _playing = true;
            return true;
        }
    }

    public void PauseOrStop()
    {
        lock (_gate)
        {
            _playing = false;
            EndLocked();
        }
    }

    public void ReportSeek(long frame)
    {
        lock (_gate)
        {
            _positionRevision++;
            ClearOutputPeaksLocked();
            if (_active is not null) _active.ReportedPosition = frame;
            // The running read rendered from the old position, so none of its samples are
            // released.
            if (_inFlight is not null) _inFlightAllowedSamples = 0;
        }
    }

    public void SetProcessing(double speed)
    {
        lock (_gate) _speed = speed;
    }

    public void SetLoop(bool enabled, long startMilliseconds, long endMilliseconds)
    {
        lock (_gate)
        {
            _loopEnabled = enabled; _loopStartMilliseconds = startMilliseconds;
            _loopEndMilliseconds = endMilliseconds;
        }
    }

    public void RestrictCurrentPass()
    {
        lock (_gate)
        {
            if (_limit.IsRestricted) return;
            RenderSource? active = _active;
            int sampleRate = active?.WaveFormat.SampleRate ?? 0;
            long frames = active?.FrameCount ?? 0;
            long position = active?.ReportedPosition ?? 0;
            _frozenEndFrame = frames;
            // The loop end replaces the track end as the freeze point; for example, a loop end of
            // 2000 ms at 48000 Hz gives 96000 frames, clamped to the frame count.
            if (_loopEnabled && _loopEndMilliseconds > _loopStartMilliseconds && sampleRate > 0)
            {
                double end = _loopEndMilliseconds * (sampleRate / 1000.0);
                _frozenEndFrame = (long)Math.Clamp(end, 0, frames);
            }
            _restrictedTrack = active?.TrackId ?? 0;
            // Remaining output frames scale inversely with speed: frozen end 96000, position 48000
            // and speed 2 give 24000. An out-of-range position or an invalid speed gives 0.
            double exactFrames = position >= 0 && position <= _frozenEndFrame &&
                double.IsFinite(_speed) && _speed > 0
                ? (_frozenEndFrame - position) / _speed
                : 0;
            // The range test keeps the cast to long from overflowing; anything non-finite or not
            // positive becomes 0.
            long expectedFrames = double.IsFinite(exactFrames) && exactFrames > 0 &&
                exactFrames < long.MaxValue ? (long)Math.Floor(exactFrames) : 0;
            // A mutation after full buffering is exempt only when that work cannot
            // extend the old shutdown contract. A full wall-clock second remains.
            _limit.RestrictCurrentPlayback(_playing && _mutations == 0 && active is not null &&
                !active.Faulted && active.ReportedProcessingStable &&
                active.ProcessingRevision() == active.ReportedProcessingRevision &&
                active.ProcessingStable(),
                expectedFrames, sampleRate);
            // A read already running without a reservation is reserved now in whole frames, so
            // 4096 stereo samples request 2048 frames. A read of another track loses its
            // allowance.
            if (_inFlight is not null && _inFlightWasUnrestricted)
                _inFlightAllowedSamples = _inFlight.TrackId == _restrictedTrack
                    ? _limit.ReserveOutputFrames(_inFlightAllowedSamples / _inFlight.WaveFormat.Channels) *
                        _inFlight.WaveFormat.Channels
                    : 0;
        }
    }

    public long ClampPosition(long frame)
    {
        // While restricted, reported positions never pass the frozen end frame.
        lock (_gate) return _limit.IsRestricted ? Math.Min(frame, _frozenEndFrame) : frame;
    }

    private void EndLocked()
    {
        ClearOutputPeaksLocked();
        _limit.EndContinuation();
        // Ending a restricted pass stops the running read from releasing anything more.
        if (_limit.IsRestricted) _inFlightAllowedSamples = 0;
    }

    private int Read(RenderSource source, float[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // Comparing against Length minus count avoids the overflow that offset plus count could
        // cause.
        if (offset > buffer.Length - count) throw new ArgumentException("Audio buffer range is invalid.");
        lock (_readGate)
        {
            int allowed;
            long readPositionRevision;
            long readOutputPeakRevision;
            long processingRevision;
            bool processingStable;
            lock (_gate)
            {
                readPositionRevision = _positionRevision;
                readOutputPeakRevision = _outputPeakRevision;
                processingRevision = source.ProcessingRevision();
                processingStable = source.ProcessingStable();
                // A new source or preroll mutation cannot borrow a pause or old
                // shutdown window's samples merely because processor code executes.
                bool restricted = _limit.IsRestricted;
                // A retired source, or another track during a restricted pass, gets nothing. A
                // restricted read gets only the frames the limit reserves, times the channel
                // count, and an unrestricted read gets the full count.
                allowed = source.Retired || (restricted && source.TrackId != _restrictedTrack)
                    ? 0
                    : restricted
                        ? _limit.ReserveOutputFrames(count / source.WaveFormat.Channels) *
                            source.WaveFormat.Channels
                        : count;
                _inFlight = source;
                _inFlightAllowedSamples = allowed;
                _inFlightWasUnrestricted = !restricted;
            }

            int read = 0, released = 0;
            long? position = null;
            bool innerErrorSafe = false;
            try
            {
                if (allowed > 0)
                {
                    read = source.Inner.Read(buffer, offset, allowed);
                    // The count must be a whole number of frames within the allowance, since
                    // released samples and the peak scan rely on that.
                    if (read < 0 || read > allowed || read % source.WaveFormat.Channels != 0)
                        throw new InvalidDataException("Audio source returned an invalid count.");
                    // Publish only a self-consistent post-read snapshot.
                    position = source.GetPosition();
                }
                // A managed source consumes continuation state before it may
                // throw, so failure is non-positive and remains latched.
                innerErrorSafe = true;
            }
            finally
            {
                lock (_gate)
                {
                    // A throwing inner read latches Faulted, which later denies the
                    // RestrictCurrentPass exemption, and ends any continuation.
                    source.Faulted |= !innerErrorSafe;
                    released = innerErrorSafe && !source.Retired && _limit.CanDrainReservedFrames
                        ? Math.Min(read, _inFlightAllowedSamples)
                        : 0;
                    if (!innerErrorSafe) EndLocked();
                    // The position is published only if no seek landed during the render.
                    if (position is not null && readPositionRevision == _positionRevision)
                    {
                        source.ReportedPosition = position.Value;
                        source.ReportedProcessingRevision = processingRevision;
                        source.ReportedProcessingStable = processingStable &&
                            source.ProcessingRevision() == processingRevision &&
                            source.ProcessingStable();
                    }
                    _inFlight = null;
                    _inFlightAllowedSamples = 0;
                    // Wakes RetireLocked callers that wait for this read to finish.
                    Monitor.PulseAll(_gate);
                }
                // Samples beyond the allowance may have been rendered, but they are zeroed like
                // any shortfall, so the buffer always holds count samples while only released is
                // returned.
                if (released < count)
                {
                    // Silence is generated before an output API can observe it.
                    Array.Clear(buffer, offset + released, count - released);
                }
            }
            (float left, float right) = MeasureOutputPeaks(
                buffer.AsSpan(offset, released), source.WaveFormat.Channels);
            // Peaks are measured outside _gate and published under it only if still current.
            lock (_gate)
            {
                // Peaks are delivery state. A seek, source replacement or
                // shutdown that began during the unlocked render discards them.
                if (readOutputPeakRevision == _outputPeakRevision &&
                    ReferenceEquals(_active, source) && !source.Retired)
                {
                    _leftOutputPeak = left;
                    _rightOutputPeak = right;
                }
            }
            return released;
        }
    }

    private void ClearOutputPeaksLocked()
    {
        _outputPeakRevision++;
        _leftOutputPeak = 0;
        _rightOutputPeak = 0;
    }

    private static (float Left, float Right) MeasureOutputPeaks(
        ReadOnlySpan<float> samples, int channels)
    {
        float left = 0;
        float right = 0;
        // released is always a multiple of the channel count, so index + 1 stays in range. Mono
        // input gives the same peak for both sides.
        for (int index = 0; index < samples.Length; index += channels)
        {
            left = Math.Max(left, Math.Abs(samples[index]));
            right = Math.Max(right, Math.Abs(samples[index + (channels > 1 ? 1 : 0)]));
        }
        return (left, right);
    }

    internal sealed class RenderSource : ISampleProvider
    {
        private readonly PlaybackContinuationTransport _owner;
        /// <summary>
        /// Volatile, since it is set under _gate but may also be read elsewhere.
        /// </summary>
        internal volatile bool Retired;

        internal ISampleProvider Inner { get; }
        internal Func<long> GetPosition { get; }
        internal long FrameCount { get; }
        internal long TrackId { get; }
        internal long ReportedPosition { get; set; }
        internal bool Faulted { get; set; }
        // Opaque processor snapshot identity published under this owner's
        // gate. Callers normally return their processor's immutable revision.
        internal Func<long> ProcessingRevision { get; }
        // The status accompanying that snapshot. Defaults stable only for a
        // source whose position is immutable, not an engine transport child.
        internal Func<bool> ProcessingStable { get; }
        internal long ReportedProcessingRevision { get; set; }
        internal bool ReportedProcessingStable { get; set; }

        public WaveFormat WaveFormat => Inner.WaveFormat;

        internal RenderSource(PlaybackContinuationTransport owner, ISampleProvider source,
            Func<long> position, long frames, long trackId,
            Func<long>? processingRevision, Func<bool>? processingStable)
        {
            _owner = owner;
            Inner = source;
            GetPosition = position;
            FrameCount = frames;
            TrackId = trackId;
            // Without callbacks the revision is fixed at 0 and the source always reports itself
            // stable.
            ProcessingRevision = processingRevision ?? (() => 0);
            ProcessingStable = processingStable ?? (() => true);
            ReportedProcessingRevision = ProcessingRevision();
            ReportedProcessingStable = ProcessingStable();
            // Format and frame count are checked before the first position call.
            if (source.WaveFormat.SampleRate <= 0 || source.WaveFormat.Channels <= 0 || frames < 0)
                throw new ArgumentException("Audio continuation format is invalid.");
            ReportedPosition = position();
        }

        public int Read(float[] buffer, int offset, int count) =>
            _owner.Read(this, buffer, offset, count);
    }

    private sealed class Mutation : IDisposable
    {
        private PlaybackContinuationTransport? _owner;
        public Mutation(PlaybackContinuationTransport owner) => _owner = owner;

        public void Dispose()
        {
            // Exchange makes Dispose run once, so repeated disposal cannot lower the mutation
            // count twice.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            lock (owner._gate) owner._mutations--;
        }
    }
}

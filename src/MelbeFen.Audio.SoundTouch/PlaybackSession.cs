/*
 * Owns one loaded track and the audio output that plays it. An imported file, plus any cached
 * stems and a synchronized recording lane, is mixed by a UnifiedPcmSampleProvider. On macOS or
 * ASIO that provider is wrapped in a BufferedPcmSampleProvider, and either one reaches the output
 * through a render source made by the continuation transport. Every tone, mix and volume setting
 * is cached in fields, so each rebuilt provider gets it reapplied. Rebuilds create the new
 * provider first, install it, and only then dispose the old one. Most members run under _gate,
 * while seeks and play go through transport mutations that may refuse them; PlayAsync uses
 * _playIntent and _trackId to drop stale requests.
 */
using MelbeFen.Core;
using NAudio.Wave;

namespace MelbeFen.Audio.SoundTouch;

/// <summary>
/// Both Close and Dispose end in DisposeTrack. That resets every track field, so a later Open can
/// build a fresh output and reuse the session.
/// </summary>
public sealed class PlaybackSession : IDisposable
{
    private readonly INormalizedAudioImporter _importer;
    private readonly IAudioOutputFactory _outputFactory;
    /// <summary>
    /// Guards every mutable field below. C# lock is reentrant, so members that call other locked
    /// members (SetLoop from the loop setters, HasEnded from Play) do not deadlock. PlayAsync
    /// releases it across its await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Wraps each render source and tracks the blocked, restricted and draining states. It hands
    /// out the mutations that seeks and play must obtain before touching the source.
    /// </summary>
    private readonly PlaybackContinuationTransport _continuation;
    /// <summary>
    /// Set from the transport's NewTrackId only in Open. Stem and recording rebuilds keep it, so a
    /// PlayAsync started before them can still be current.
    /// </summary>
    private long _trackId;
    private AudioDeviceConfiguration _audioConfiguration;
    private NormalizedAudioFile? _audio;
    private NormalizedAudioFile[] _stems = Array.Empty<NormalizedAudioFile>();
    private NormalizedAudioFile? _recording;
    /// <summary>
    /// Offset passed to the provider with the recording lane. It is reset to 0 whenever the
    /// recording is dropped.
    /// </summary>
    private long _recordingStartFrame;
    private UnifiedPcmSampleProvider? _source;
    /// <summary>
    /// Non-null only when buffered playback was required when a provider was built. When present it
    /// is what the output reads, the position source, and the owner of volume.
    /// </summary>
    private BufferedPcmSampleProvider? _bufferedSource;
    private IAudioOutput? _output;
    /// <summary>
    /// Speed through master pan are cached so Open, LoadCachedStems, LoadRecording and
    /// ConfigureAudio can reapply them to a newly built provider.
    /// </summary>
    private double _speed = 1;
    private int _semitones;
    private int _cents;
    private double _volume = 100;
    private bool _muted;
    /// <summary>
    /// Always finite and positive: SetNormalization replaces bad values with 1, and SetMixerState
    /// resets it to 1.
    /// </summary>
    private double _normalizationGain = 1;
    private bool _normalizationEnabled;
    /// <summary>
    /// Holds exactly seven band gains; SetEqualizer rejects any other count and stores its own
    /// copy.
    /// </summary>
    private double[] _equalizerGains = new double[7];
    private bool _equalizerEnabled;
    private StemMixSettings _mainMix = new(100, 0, false, false, 1);
    private bool _stemsEnabled;
    /// <summary>
    /// Applied to a provider only when its length equals the number of loaded stems, so settings
    /// stored before stems load wait until a matching set exists.
    /// </summary>
    private StemMixSettings[] _stemMix = Array.Empty<StemMixSettings>();
    private bool _recordingEnabled;
    private StemMixSettings _recordingMix = new(100, 0, false, false, 1);
    private double _masterPan;
    private bool _loopEnabled;
    private long _loopStartMilliseconds;
    private long _loopEndMilliseconds;
    /// <summary>
    /// Bumped by PlayAsync, Pause and Stop; unchecked lets the counter wrap instead of throwing. A
    /// PlayAsync whose snapshot no longer matches does not call Play.
    /// </summary>
    private long _playIntent;

    public PlaybackSession(
        INormalizedAudioImporter importer,
        IAudioOutputFactory outputFactory,
        AudioDeviceConfiguration? audioConfiguration = null,
        TimeProvider? timeProvider = null)
    {
        _importer = importer ?? throw new ArgumentNullException(nameof(importer));
        _outputFactory = outputFactory ?? throw new ArgumentNullException(nameof(outputFactory));
        // With no configuration given, a WASAPI shared backend with a capture endpoint source is
        // used. Either way the stored value is the validated one, which ConfigureAudio later
        // compares against.
        _audioConfiguration = (audioConfiguration ?? new(
            AudioBackendKind.WasapiShared,
            null,
            null,
            AudioSourceKind.CaptureEndpoint))
            .Validate();
        _continuation = new(timeProvider);
    }

    /// <summary>
    /// Raised with this session as sender. CreateOutput forwards them from each output it creates
    /// that is a capture endpoint.
    /// </summary>
    public event EventHandler<AudioCapturePacket>? CaptureData;
    public event EventHandler<AudioCaptureStoppedEventArgs>? CaptureStopped;

    public string? PlaybackError
    {
        get
        {
            lock (_gate)
            {
                // Null when no output exists or the output does not report status.
                return (_output as IAudioOutputStatus)?.PlaybackError;
            }
        }
    }
    /// <summary>
    /// Not under _gate; it reads straight from the importer, which is fixed at construction.
    /// </summary>
    public string FfmpegPath => _importer.FfmpegPath;
    public string? SourcePath
    {
        get
        {
            lock (_gate)
            {
                return _audio?.SourcePath;
            }
        }
    }
    public AsioDriverDescriptor? ActiveAsioDriver
    {
        get
        {
            lock (_gate)
            {
                return (_output as IAsioDriverDescriptorProvider)?.AsioDriverDescriptor;
            }
        }
    }

    public long PositionMilliseconds
    {
        get
        {
            lock (_gate)
            {
                // Prefers the buffered source's position, then the unified source's rendered
                // position, then 0. The transport clamps the result before it is converted to
                // milliseconds at the importer's sample rate.
                return FramesToMilliseconds(_continuation.ClampPosition(
                    _bufferedSource?.PositionFrames ?? _source?.RenderedPositionFrames ?? 0));
            }
        }
        set
        {
            lock (_gate)
            {
                // With no track loaded the duration is 0, so any value clamps to frame 0. With a
                // 120000 ms track, a value of 200000 clamps to 120000 and -50 clamps to 0.
                var duration = _audio is null ? 0 : (long)_audio.Duration.TotalMilliseconds;
                using var mutation = _continuation.BeginMutation(true, false);
                // The transport may refuse the mutation; the seek is then dropped without an
                // error, as in Play and EnforceLoop.
                if (mutation is null)
                {
                    return;
                }
                SeekSource(MillisecondsToFrames(Math.Clamp(value, 0, duration)));
            }
        }
    }

    public long LengthMilliseconds
    {
        get
        {
            lock (_gate)
            {
                return _audio is null ? 0 : (long)_audio.Duration.TotalMilliseconds;
            }
        }
    }

    public AudioOutputState State
    {
        get
        {
            lock (_gate)
            {
                // While draining, the output's own state is reported. Otherwise a blocked
                // transport or an ended source reports Stopped even if the device still says
                // Playing.
                return _continuation.IsDraining
                    ? _output?.State ?? AudioOutputState.Stopped
                    : (_continuation.IsBlocked || (_bufferedSource?.IsEnded ?? _source?.IsEnded) == true
                        ? AudioOutputState.Stopped : _output?.State ?? AudioOutputState.Stopped);
            }
        }
    }

    public bool HasEnded
    {
        get
        {
            lock (_gate)
            {
                // A restricted pass with a read still pending is not ended yet, even when the
                // other checks below would say so.
                if (_continuation.IsRestricted && _continuation.HasPendingRead)
                {
                    return false;
                }
                // While draining, the track counts as ended once the output leaves Playing, not
                // when the source ends.
                return _continuation.IsDraining
                    ? _output?.State != AudioOutputState.Playing
                    : _continuation.IsBlocked || (_bufferedSource?.IsEnded ?? _source?.IsEnded) == true;
            }
        }
    }
    public IReadOnlyList<float> WaveformPeaks
    {
        get { lock (_gate) { return _audio?.WaveformPeaks ?? Array.Empty<float>(); } }
    }
    public long BufferedUnderrunCount
    {
        get { lock (_gate) { return _bufferedSource?.UnderrunCount ?? 0; } }
    }

    public bool TryGetPositionFrameAtTimestamp(long timestamp, long timestampFrequency, out long frame)
    {
        lock (_gate)
        {
            // Only the buffered source can map a timestamp to a frame.
            if (_bufferedSource is not null)
            {
                return _bufferedSource.TryGetPositionFrames(timestamp, timestampFrequency, out frame);
            }
            // Without it, the current rendered position is still written as a best effort, but
            // false tells the caller no timestamp mapping was done.
            frame = _source?.RenderedPositionFrames ?? 0;
            return false;
        }
    }

    public bool LoopEnabled
    {
        get { lock (_gate) { return _loopEnabled; } }
        // Each loop setter routes through SetLoop, so the stored fields and the transport's loop
        // never diverge.
        set { lock (_gate) { SetLoop(value, _loopStartMilliseconds, _loopEndMilliseconds); } }
    }

    public long LoopStartMilliseconds
    {
        get { lock (_gate) { return _loopStartMilliseconds; } }
        set { lock (_gate) { SetLoop(_loopEnabled, value, _loopEndMilliseconds); } }
    }

    public long LoopEndMilliseconds
    {
        get { lock (_gate) { return _loopEndMilliseconds; } }
        set { lock (_gate) { SetLoop(_loopEnabled, _loopStartMilliseconds, value); } }
    }

    /// <summary>
    /// Stores values without checking them. An end at or before the start still counts as enabled
    /// here, but EnforceLoop and PlaybackStartMilliseconds treat it as no loop.
    /// </summary>
    public void SetLoop(bool enabled, long startMilliseconds, long endMilliseconds)
    {
        lock (_gate)
        {
            using var mutation = _continuation.BeginMutation(false, false);
            _loopEnabled = enabled;
            _loopStartMilliseconds = startMilliseconds;
            _loopEndMilliseconds = endMilliseconds;
            _continuation.SetLoop(enabled, startMilliseconds, endMilliseconds);
        }
    }
    /// <summary>
    /// These three members read or change the transport without _gate.
    /// </summary>
    public bool IsPlaybackRestricted => _continuation.IsRestricted;
    public bool IsPlaybackBlocked => _continuation.IsBlocked;
    public void RestrictPlaybackToCurrentPass() => _continuation.RestrictCurrentPass();

    /// <summary>
    /// Imports and builds in a staging area so a failed new file leaves the current output untouched.
    /// </summary>
    public void Open(string path, bool stopPlayback = false)
    {
        // The import runs before any lock is taken, so a slow or failing import leaves the current
        // track and output untouched. If it throws, nothing else has been created yet.
        var imported = _importer.Import(path);
        UnifiedPcmSampleProvider? provider = null;
        BufferedPcmSampleProvider? buffered = null;
        IAudioOutput? output = null;
        try
        {
            provider = new(imported);
            // The cached settings are copied onto the new provider; the stem and recording mixes
            // are not, because a new track starts without stems or a recording.
            provider.SetProcessing(_speed, _semitones, _cents);
            provider.SetVolume(_volume, _muted);
            provider.SetNormalization(_normalizationGain, _normalizationEnabled);
            provider.SetEqualizer(_equalizerEnabled, _equalizerGains);
            provider.SetMainMix(_mainMix);
            provider.SetMasterPan(_masterPan);
            if (RequiresBufferedPlayback)
            {
                buffered = CreateBufferedSource(provider);
                // Buffer priming happens before the source is reachable by any output. Play later
                // re-primes with 300 ms.
                buffered.Prime(TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(3));
            }
            lock (_gate)
            {
                using var mutation = _continuation.BeginMutation(false, true);
                // The new id goes into the render source and, after a successful swap, into
                // _trackId. That invalidates any PlayAsync planned for the previous track.
                var nextTrackId = _continuation.NewTrackId();
                var nextSource = CreateRenderSource(provider, buffered, imported, nextTrackId);
                // A switchable output keeps playing and only swaps its source, unless stopPlayback
                // asks to stop it first. Old providers and files are disposed only after the new
                // source is attached.
                if (_output is IAudioSourceSwitchable switchable)
                {
                    if (stopPlayback)
                    {
                        _continuation.PauseOrStop();
                        _output.Stop();
                    }
                    switchable.ReplaceSource(nextSource);
                    _continuation.Attach(nextSource);
                    _bufferedSource?.Dispose();
                    _source?.Dispose();
                    _audio?.Dispose();
                    foreach (var stem in _stems)
                    {
                        stem.Dispose();
                    }
                    _recording?.Dispose();
                    _stems = Array.Empty<NormalizedAudioFile>();
                    _recording = null;
                    _recordingStartFrame = 0;
                    // The recording lane belongs to the old track, so it is dropped along with its
                    // offset and enabled flag.
                    _recordingEnabled = false;
                }
                else
                {
                    // A fresh output is initialized with the new source before DisposeTrack tears
                    // down the old one. If CreateOutput or Initialize throws, the old track stays
                    // installed.
                    output = CreateOutput();
                    output.Initialize(nextSource);
                    DisposeTrack();
                    _output = output;
                    // Nulling the locals hands ownership to the fields, so the catch below cannot
                    // dispose objects that are now installed.
                    output = null;
                    _continuation.Attach(nextSource);
                }
                _trackId = nextTrackId;
                _audio = imported;
                _source = provider;
                _bufferedSource = buffered;
                provider = null;
                buffered = null;
            }
        }
        catch
        {
            // Disposes only what was built but never installed, including the imported file. The
            // exception is then rethrown.
            output?.Dispose();
            buffered?.Dispose();
            provider?.Dispose();
            imported.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Prepares the output chosen for this request before playing it.
    /// Stop, open, configure and source replacement invalidate the request.
    /// An output without preparation or a blocked transport falls back to Play.
    /// </summary>
    public async Task<bool> PlayAsync()
    {
        IAudioOutput plannedOutput;
        long plannedIntent;
        long plannedTrack;
        lock (_gate)
        {
            // Outputs without a preparation step, and a blocked transport, take the synchronous
            // Play path directly.
            if (_output is not IAudioPlaybackPreparation || _continuation.IsBlocked)
            {
                return Play();
            }
            plannedOutput = _output;
            // Snapshots the intent, track and output so that a Pause, Stop, Open or output
            // replacement during the await can be detected afterwards.
            plannedIntent = unchecked(_playIntent + 1);
            _playIntent = plannedIntent;
            plannedTrack = _trackId;
        }

        try
        {
            // Awaited outside _gate, so other calls can proceed while the device prepares.
            await ((IAudioPlaybackPreparation)plannedOutput).PreparePlaybackAsync();
        }
        catch (Exception) when (!IsCurrentPlayRequest(plannedIntent, plannedTrack, plannedOutput))
        {
            return false;
        }
        catch (AudioOutputUnavailableException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure of a still-current request is reported as the output being
            // unavailable, with the original exception wrapped.
            throw new AudioOutputUnavailableException(exception);
        }

        lock (_gate)
        {
            // Plays only if nothing invalidated the request while preparation ran.
            return IsCurrentPlayRequest(plannedIntent, plannedTrack, plannedOutput) && Play();
        }
    }

    public bool Play()
    {
        lock (_gate)
        {
            if (_output is null || _source is null)
            {
                return false;
            }
            // A music player stopped at EOS restarts from its configured beginning.
            using var mutation = _continuation.BeginMutation(true, false);
            if (mutation is null)
            {
                return false;
            }
            // HasEnded is checked inside the mutation; an ended track seeks to the loop start (or
            // 0) before playing again.
            if (HasEnded)
            {
                SeekSource(MillisecondsToFrames(PlaybackStartMilliseconds));
            }
            _bufferedSource?.Prime(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(3));
            // The buffered playback clock is reset only when the device was not already playing,
            // so an ongoing clock is not disturbed.
            if (_output.State != AudioOutputState.Playing)
            {
                _bufferedSource?.InvalidatePlaybackClock();
            }
            _continuation.ClearOutputPeaksForPlay();
            _output.Play();
            // If the transport does not commit the play, the output that was just started is
            // paused again and false is returned.
            if (_continuation.CommitPlay(false))
            {
                return true;
            }
            _output.Pause();
            return false;
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            // Bumping the intent makes any PlayAsync still preparing return false instead of
            // playing.
            _playIntent = unchecked(_playIntent + 1);
            _continuation.PauseOrStop();
            _output?.Pause();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _playIntent = unchecked(_playIntent + 1);
            _continuation.PauseOrStop();
            _output?.Stop();
            // Unlike Pause, Stop also rewinds to the playback start: the loop start when a valid
            // loop is on, otherwise 0.
            SeekSource(MillisecondsToFrames(PlaybackStartMilliseconds));
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            DisposeTrack();
        }
    }

    public void SetProcessing(double speed, int semitones, int cents = 0)
    {
        lock (_gate)
        {
            // Computed before the fields change. The flag is passed to the transport and decides
            // whether the unbuffered source is re-seeked.
            var changed = _speed != speed || _semitones != semitones || _cents != cents;
            using var mutation = _continuation.BeginMutation(false, changed);
            _speed = speed;
            _semitones = semitones;
            _cents = cents;
            _continuation.UpdateSource(() =>
            {
                if (_bufferedSource is not null)
                {
                    // The buffered source receives the new speed and a callback that it applies to
                    // its inner unified provider.
                    _bufferedSource.UpdateProcessing(speed, source => source.SetProcessing(speed, semitones, cents));
                }
                else if (_source is not null)
                {
                    if (changed)
                    {
                        // Seeking to its own rendered position realigns the source at the frame
                        // already heard before the new processing applies.
                        _source.Seek(_source.RenderedPositionFrames);
                    }
                    _source.SetProcessing(speed, semitones, cents);
                }
            });
            // The transport learns the speed after the source update runs.
            _continuation.SetProcessing(speed);
        }
    }

    public void SetVolume(double volume, bool muted)
    {
        lock (_gate)
        {
            _volume = volume;
            _muted = muted;
            // Goes around UpdateMixer and the transport. In buffered mode the buffered source owns
            // volume and the unified provider stays at 100, unmuted.
            if (_bufferedSource is not null)
            {
                _bufferedSource.SetVolume(volume, muted);
            }
            else if (_source is not null)
            {
                _source.SetVolume(volume, muted);
            }
        }
    }
    public (float Left, float Right) OutputPeaks
    {
        // Reports silence whenever the output is not playing, even if the transport still holds
        // older peaks.
        get { lock (_gate) { return _output?.State == AudioOutputState.Playing ? _continuation.OutputPeaks : (0, 0); } }
    }
    public IReadOnlyList<float> RecordingWaveformPeaks
    {
        get { lock (_gate) { return _recording?.WaveformPeaks ?? Array.Empty<float>(); } }
    }

    public void SetNormalization(double gain, bool enabled)
    {
        lock (_gate)
        {
            // Infinite, NaN, zero or negative gains become 1; for example gain 0 or NaN is stored
            // as 1.
            _normalizationGain = double.IsFinite(gain) && gain > 0 ? gain : 1;
            _normalizationEnabled = enabled;
            UpdateMixer(source => source.SetNormalization(_normalizationGain, _normalizationEnabled));
        }
    }

    public double CalculatePeakNormalizationGain()
    {
        string? path;
        lock (_gate)
        {
            // Only the path is read under the lock; the file scan below runs unlocked.
            path = _audio?.PcmPath;
        }
        if (path is null)
        {
            throw new InvalidOperationException("Load an audio track before normalizing.");
        }
        return CalculatePeakNormalizationGain(path);
    }
    public double CalculateRecordingPeakNormalizationGain()
    {
        string? path;
        lock (_gate) { path = _recording?.PcmPath; }
        if (path is null) throw new InvalidOperationException("Record audio before normalizing the Audio lane.");
        return CalculatePeakNormalizationGain(path);
    }
    public double CalculateStemPeakNormalizationGain(int stemIndex)
    {
        string? path;
        // An out-of-range index gives a null path and therefore the exception below, not an index
        // error.
        lock (_gate) { path = stemIndex >= 0 && stemIndex < _stems.Length ? _stems[stemIndex].PcmPath : null; }
        if (path is null) throw new InvalidOperationException("Load the selected stem before normalizing it.");
        return CalculatePeakNormalizationGain(path);
    }
    public string? StemSourcePath(int stemIndex)
    {
        lock (_gate)
        {
            return stemIndex >= 0 && stemIndex < _stems.Length ? _stems[stemIndex].SourcePath : null;
        }
    }

    /// <summary>
    /// Reads the PCM file as raw 32-bit floats in 64 KiB chunks and keeps the largest absolute
    /// sample. An empty file passes a peak of 0 to GainForPeak.
    /// </summary>
    private static double CalculatePeakNormalizationGain(string path)
    {
        double peak = 0;
        byte[] buffer = new byte[64 * 1024];
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan);
        int bytesRead;
        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Each chunk is trimmed down to whole floats before the bytes are reinterpreted; 65535
            // bytes read become 65532 bytes, or 16383 samples.
            var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(
                buffer.AsSpan(0, bytesRead - bytesRead % sizeof(float)));
            for (int i = 0; i < samples.Length; i++)
            {
                peak = Math.Max(peak, Math.Abs(samples[i]));
            }
        }
        return PeakNormalization.GainForPeak(peak);
    }

    /// <summary>
    /// Expects exactly seven band gains.
    /// </summary>
    public void SetEqualizer(bool enabled, IReadOnlyList<double> gains)
    {
        // The count is checked before locking, so a bad list never changes any state.
        if (gains.Count != 7)
        {
            throw new ArgumentException("The equalizer requires seven gain values.", nameof(gains));
        }
        lock (_gate)
        {
            _equalizerEnabled = enabled;
            // A copy is stored, so later changes to the caller's list do not reach the mixer.
            _equalizerGains = gains.ToArray();
            UpdateMixer(source => source.SetEqualizer(enabled, _equalizerGains));
        }
    }

    /// <summary>
    /// Returns the waveform peaks of the loaded stems in their slot order after the whole set is imported.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<float>> LoadCachedStems(string sourcePath, string stemDirectory)
    {
        // No discoverable stem set yields an empty result with nothing imported.
        var stemSet = StemCacheSets.Discover(stemDirectory);
        if (stemSet is null)
        {
            return Array.Empty<IReadOnlyList<float>>();
        }
        var paths = stemSet.Paths.ToArray();

        TimeSpan sourceDuration;
        lock (_gate)
        {
            // The stems belong to sourcePath, so they are only loaded while that file is still the
            // current track.
            if (_audio is null || !FileSystemPathComparer.Instance.Equals(_audio.SourcePath, sourcePath))
            {
                return Array.Empty<IReadOnlyList<float>>();
            }
            sourceDuration = _audio.Duration;
        }

        // The importer is told the duration and count before the imports begin.
        _importer.EnsureCapacity(sourceDuration, paths.Length);
        var imported = new NormalizedAudioFile[paths.Length];
        try
        {
            // Preserve slot indexes while importing in parallel.
            Parallel.For(0, paths.Length, new ParallelOptions
            {
                MaxDegreeOfParallelism = OperatingSystem.IsMacOS() ? 1 : 3
            }, index =>
            {
                // Each result is written to its own index, so slot order matches stemSet.Paths
                // regardless of finish order. On macOS the imports run one at a time, elsewhere up
                // to three at once.
                imported[index] = _importer.Import(paths[index]);
            });
            // After the copy, clearing the array leaves ownership with importedStems, so the outer
            // catch (which skips nulls) cannot dispose a stem the inner catch already disposed or
            // that got installed.
            var importedStems = imported.ToArray();
            Array.Clear(imported);

            UnifiedPcmSampleProvider? provider = null;
            BufferedPcmSampleProvider? buffered = null;
            IAudioOutput? output = null;
            try
            {
                lock (_gate)
                {
                    // The track may have changed while the imports ran unlocked, so the match is
                    // checked again and unused stems are disposed.
                    if (_audio is null || !FileSystemPathComparer.Instance.Equals(_audio.SourcePath, sourcePath))
                    {
                        foreach (var stem in importedStems)
                        {
                            stem.Dispose();
                        }
                        return Array.Empty<IReadOnlyList<float>>();
                    }
                    using var mutation = _continuation.BeginMutation(false, false);
                    // Captured before anything changes, so playback can be resumed after an output
                    // swap.
                    var wasPlaying = _output?.State == AudioOutputState.Playing
                        && _source?.IsEnded == false && !_continuation.IsBlocked;
                    var position = _bufferedSource?.PositionFrames ?? _source?.RenderedPositionFrames ?? 0;
                    // Build and seek the uninstalled source before mutating the installed one.
                    provider = new(
                        _audio,
                        importedStems,
                        _recording,
                        _recordingStartFrame);
                    provider.SetProcessing(_speed, _semitones, _cents);
                    provider.SetVolume(_volume, _muted);
                    provider.SetNormalization(_normalizationGain, _normalizationEnabled);
                    provider.SetEqualizer(_equalizerEnabled, _equalizerGains);
                    provider.SetMainMix(_mainMix);
                    provider.SetRecordingMix(_recordingEnabled, _recordingMix);
                    provider.SetMasterPan(_masterPan);
                    if (_stemMix.Length == importedStems.Length)
                    {
                        provider.SetStemMix(_stemsEnabled, _stemMix);
                    }
                    // The new provider starts at the old position, so adding stems does not jump
                    // playback.
                    provider.Seek(position);
                    if (RequiresBufferedPlayback)
                    {
                        buffered = CreateBufferedSource(provider);
                        buffered.Prime(TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(3));
                    }
                    // The existing track id is kept, so a PlayAsync planned before this load stays
                    // valid unless the output itself is replaced.
                    var nextSource = CreateRenderSource(
                        provider,
                        buffered,
                        _audio,
                        _trackId);

                    if (_output is IAudioSourceSwitchable switchable)
                    {
                        switchable.ReplaceSource(nextSource);
                    }
                    else
                    {
                        output = CreateOutput();
                        output.Initialize(nextSource);
                        // The old output is paused and disposed only after the new one initialized
                        // successfully.
                        _output?.Pause();
                        _output?.Dispose();
                        _output = output;
                        output = null;
                    }
                    // The new source is attached before the old providers and stems are disposed.
                    _continuation.Attach(nextSource);
                    _bufferedSource?.Dispose();
                    _source?.Dispose();
                    foreach (var stem in _stems)
                    {
                        stem.Dispose();
                    }
                    _source = provider;
                    _bufferedSource = buffered;
                    _stems = importedStems;
                    provider = null;
                    buffered = null;
                    // Only a non-switchable swap leaves the new output stopped, so playback
                    // resumes here when it was running and the transport is not blocked.
                    if (wasPlaying && !_continuation.IsBlocked && _output?.State != AudioOutputState.Playing)
                    {
                        _output?.Play();
                    }
                }
                return importedStems.Select(stem => stem.WaveformPeaks).ToArray();
            }
            catch
            {
                // Cleans up what was built here and every imported stem, then rethrows to the
                // outer catch, whose array is already cleared.
                output?.Dispose();
                buffered?.Dispose();
                provider?.Dispose();
                foreach (var stem in importedStems)
                {
                    stem.Dispose();
                }
                throw;
            }
        }
        catch
        {
            foreach (var stem in imported)
            {
                stem?.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Atomically replaces only the recording lane. The source must still equal the loaded track.
    /// </summary>
    public IReadOnlyList<float> LoadRecording(string sourcePath, string synchronizedPath, long sourceStartFrame)
    {
        // The recording is imported outside the lock, as in Open; a mismatched track disposes it
        // and returns an empty list.
        var imported = _importer.Import(synchronizedPath);
        UnifiedPcmSampleProvider? provider = null;
        BufferedPcmSampleProvider? buffered = null;
        IAudioOutput? output = null;
        try
        {
            lock (_gate)
            {
                if (_audio is null || !FileSystemPathComparer.Instance.Equals(_audio.SourcePath, sourcePath))
                {
                    imported.Dispose();
                    return Array.Empty<float>();
                }
                using var mutation = _continuation.BeginMutation(false, false);
                var wasPlaying = _output?.State == AudioOutputState.Playing
                    && _source?.IsEnded == false && !_continuation.IsBlocked;
                var position = _bufferedSource?.PositionFrames ?? _source?.RenderedPositionFrames ?? 0;
                provider = new(_audio, _stems, imported, sourceStartFrame);
                // ApplySourceSettings carries over the existing stems' mix. The next line then
                // forces the new recording lane on.
                ApplySourceSettings(provider);
                provider.SetRecordingMix(true, _recordingMix);
                provider.Seek(position);
                if (RequiresBufferedPlayback)
                {
                    buffered = CreateBufferedSource(provider);
                    buffered.Prime(TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(3));
                }
                var nextSource = CreateRenderSource(provider, buffered, _audio, _trackId);

                if (_output is IAudioSourceSwitchable switchable)
                {
                    switchable.ReplaceSource(nextSource);
                }
                else
                {
                    output = CreateOutput();
                    output.Initialize(nextSource);
                    _output?.Pause();
                    _output?.Dispose();
                    _output = output;
                    output = null;
                }
                _continuation.Attach(nextSource);
                _bufferedSource?.Dispose();
                _source?.Dispose();
                _recording?.Dispose();
                _source = provider;
                _bufferedSource = buffered;
                _recording = imported;
                _recordingStartFrame = sourceStartFrame;
                _recordingEnabled = true;
                provider = null;
                buffered = null;
                // Same resume rule as LoadCachedStems: only a non-switchable swap stops playback.
                if (wasPlaying && !_continuation.IsBlocked && _output?.State != AudioOutputState.Playing)
                {
                    _output?.Play();
                }
                // The lane is enabled even if SetRecordingMix disabled it before.
                return _recording.WaveformPeaks;
            }
        }
        catch
        {
            output?.Dispose();
            buffered?.Dispose();
            provider?.Dispose();
            imported.Dispose();
            throw;
        }
    }

    public void SetStemMix(bool enabled, IReadOnlyList<StemMixSettings> settings)
    {
        lock (_gate)
        {
            _stemsEnabled = enabled;
            // Stored even when no stems are loaded. It is applied now only to stems already
            // present, and later only if the counts match.
            _stemMix = settings.ToArray();
            if (_source is not null && _stems.Length > 0)
            {
                UpdateMixer(source => source.SetStemMix(enabled, settings));
            }
        }
    }

    public void SetMainMix(StemMixSettings settings)
    {
        lock (_gate)
        {
            _mainMix = settings;
            UpdateMixer(source => source.SetMainMix(settings));
        }
    }

    public void SetRecordingMix(bool enabled, StemMixSettings settings)
    {
        lock (_gate)
        {
            // Cannot be enabled without a loaded recording; the mixer receives the possibly
            // forced-off value.
            _recordingEnabled = enabled && _recording is not null;
            _recordingMix = settings;
            UpdateMixer(source => source.SetRecordingMix(_recordingEnabled, settings));
        }
    }

    /// <summary>
    /// Recreates only the audio output, preserving position and decoded source. On failure the
    /// previous configuration is restored and a best-effort recovery output is created.
    /// </summary>
    public void ConfigureAudio(AudioDeviceConfiguration configuration)
    {
        configuration = configuration.Validate();
        lock (_gate)
        {
            // A configuration equal to the current one is a no-op and keeps the existing output.
            if (configuration == _audioConfiguration)
            {
                return;
            }
            var previousConfiguration = _audioConfiguration;
            _audioConfiguration = configuration;
            // With no track loaded, the configuration is only stored; the next Open builds its
            // output from it.
            if (_source is null)
            {
                return;
            }
            using var mutation = _continuation.BeginMutation(false, false);
            var wasPlaying = _output?.State == AudioOutputState.Playing && !_continuation.IsBlocked;
            var previousOutput = _output;
            // Unlike Open, the old output is stopped and disposed before the new one exists, so a
            // failure leaves no working output until recovery runs.
            previousOutput?.Stop();
            previousOutput?.Dispose();
            _output = null;
            // A buffered wrapper is added when the new backend needs one. An existing buffered
            // source is kept even if the new backend would not need one.
            if (RequiresBufferedPlayback && _bufferedSource is null)
            {
                _bufferedSource = CreateBufferedSource(_source);
                _bufferedSource.Prime(TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(3));
            }
            IAudioOutput? newOutput = null;
            try
            {
                newOutput = CreateOutput();
                var source = CreateRenderSource(_source, _bufferedSource, _audio!, _trackId);
                newOutput.Initialize(source);
                _output = newOutput;
                _continuation.Attach(source);
                if (wasPlaying && !_continuation.IsBlocked)
                {
                    newOutput.Play();
                }
                newOutput = null;
            }
            catch
            {
                newOutput?.Dispose();
                // Recovery rebuilds an output with the previous configuration. If that also fails,
                // _output stays null, and the original exception is rethrown in both cases.
                _audioConfiguration = previousConfiguration;
                IAudioOutput? recoveryOutput = null;
                try
                {
                    recoveryOutput = CreateOutput();
                    var recoverySource = CreateRenderSource(_source, _bufferedSource, _audio!, _trackId);
                    recoveryOutput.Initialize(recoverySource);
                    _output = recoveryOutput;
                    _continuation.Attach(recoverySource);
                    if (wasPlaying && !_continuation.IsBlocked)
                    {
                        recoveryOutput.Play();
                    }
                    recoveryOutput = null;
                }
                catch
                {
                    recoveryOutput?.Dispose();
                    _output = null;
                }
                throw;
            }
        }
    }

    public void StartCapture(bool monitoringEnabled, double monitorLevelDecibels)
    {
        lock (_gate)
        {
            if (_output is not IAudioCaptureEndpoint capture)
            {
                throw new PlatformNotSupportedException("The selected audio backend does not support recording.");
            }
            capture.MonitorLevelDecibels = monitorLevelDecibels;
            // Monitoring is forced off when capturing the output loopback, whatever the caller
            // asks.
            capture.MonitoringEnabled =
                monitoringEnabled && _audioConfiguration.SourceKind != AudioSourceKind.OutputLoopback;
            capture.StartCapture();
        }
    }

    public void StopCapture()
    {
        lock (_gate)
        {
            if (_output is IAudioCaptureEndpoint capture)
            {
                capture.StopCapture();
            }
        }
    }

    public bool IsCapturing
    {
        get
        {
            lock (_gate)
            {
                return _output is IAudioCaptureEndpoint capture && capture.IsCapturing;
            }
        }
    }

    public int EffectiveBufferMilliseconds
    {
        get
        {
            lock (_gate)
            {
                // The endpoint's effective buffer wins; other outputs, or no output, fall back to
                // the configured value.
                return (_output as IAudioCaptureEndpoint)?.EffectiveBufferMilliseconds
                    ?? _audioConfiguration.BufferMilliseconds;
            }
        }
    }

    public void SetMasterPan(double pan)
    {
        lock (_gate)
        {
            // The pan is clamped to [-1, 1]; for example 1.5 is stored as 1 and -3 as -1.
            _masterPan = Math.Clamp(pan, -1, 1);
            UpdateMixer(source => source.SetMasterPan(_masterPan));
        }
    }

    /// <summary>
    /// User A-B loops reposition playback.
    /// </summary>
    public bool EnforceLoop()
    {
        lock (_gate)
        {
            // Does nothing without an enabled loop whose end is after its start, or without a
            // track.
            if (!LoopEnabled || LoopEndMilliseconds <= LoopStartMilliseconds || _source is null)
            {
                return false;
            }
            using var mutation = _continuation.BeginMutation(true, false);
            if (mutation is null)
            {
                return false;
            }
            // Each call checks the position once and seeks only when it has reached or passed the
            // loop end. With a 1000–5000 ms loop, a position of 5003 ms seeks back to 1000 ms and
            // returns true, while 4990 ms returns false.
            if (FramesToMilliseconds(_bufferedSource?.PositionFrames ?? _source.RenderedPositionFrames) < LoopEndMilliseconds)
            {
                return false;
            }
            SeekSource(MillisecondsToFrames(LoopStartMilliseconds));
            return true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            DisposeTrack();
        }
    }

    private PlaybackContinuationTransport.RenderSource CreateRenderSource(
        UnifiedPcmSampleProvider source, BufferedPcmSampleProvider? buffered,
        NormalizedAudioFile audio, long trackId)
    {
        // The output reads the buffered source when one exists, otherwise the unified provider.
        // The revision and pending-rate delegates are supplied only in buffered mode.
        return _continuation.CreateSource(
            buffered ?? (ISampleProvider)source,
            () => buffered?.PositionFrames ?? source.RenderedPositionFrames,
            audio.FrameCount,
            trackId,
            buffered is null ? null : () => buffered.ProcessingRevision,
            buffered is null ? null : () => !buffered.HasPendingPlaybackRateChanges);
    }

    private IAudioOutput CreateOutput()
    {
        // Each new output built from the current configuration gets handlers that re-raise its
        // capture events from this session.
        var output = _outputFactory.Create(_audioConfiguration);
        if (output is IAudioCaptureEndpoint capture)
        {
            capture.CaptureData += (_, packet) => CaptureData?.Invoke(this, packet);
            capture.CaptureStopped += (_, stopped) => CaptureStopped?.Invoke(this, stopped);
        }
        return output;
    }

    /// <summary>
    /// Applies every cached setting, including the stem mix when the counts match and the recording
    /// lane.
    /// </summary>
    private void ApplySourceSettings(UnifiedPcmSampleProvider source)
    {
        source.SetProcessing(_speed, _semitones, _cents);
        source.SetVolume(_volume, _muted);
        source.SetNormalization(_normalizationGain, _normalizationEnabled);
        source.SetEqualizer(_equalizerEnabled, _equalizerGains);
        source.SetMainMix(_mainMix);
        source.SetMasterPan(_masterPan);
        if (_stemMix.Length == _stems.Length)
        {
            source.SetStemMix(_stemsEnabled, _stemMix);
        }
        source.SetRecordingMix(_recordingEnabled, _recordingMix);
    }

    /// <summary>
    /// Unlike UpdateMixer, this path takes a transport mutation and runs inside the transport's
    /// UpdateSource.
    /// </summary>
    private void UpdateSource(Action<UnifiedPcmSampleProvider> update)
    {
        using var mutation = _continuation.BeginMutation(false, false);
        _continuation.UpdateSource(() =>
        {
            if (_bufferedSource is not null)
            {
                _bufferedSource.Update(update);
            }
            else if (_source is not null)
            {
                update(_source);
            }
        });
    }

    /// <summary>
    /// The change goes straight to the buffered source's mixer, or to the unified provider, with no
    /// transport mutation and no seek.
    /// </summary>
    private void UpdateMixer(Action<UnifiedPcmSampleProvider> update)
    {
        // Changes only the live mixer.
        if (_bufferedSource is not null)
        {
            _bufferedSource.UpdateMixer(update);
        }
        else if (_source is not null)
        {
            update(_source);
        }
    }

    /// <summary>
    /// The unified provider is set to unity, unmuted volume, and the cached volume is given to the
    /// buffered source instead, so the volume is not applied twice.
    /// </summary>
    private BufferedPcmSampleProvider CreateBufferedSource(UnifiedPcmSampleProvider source)
    {
        // The buffered output owns the volume.
        source.SetVolume(100, muted: false);
        var buffered = new BufferedPcmSampleProvider(source, 750, _speed);
        buffered.InitializeVolume(_volume, _muted);
        return buffered;
    }

    /// <summary>
    /// Commit undo/redo mix state only after every stem has been restored.
    /// </summary>
    public void SetMixerState(double masterPan, StemMixSettings main, bool stemsEnabled,
        IReadOnlyList<StemMixSettings> stems, bool recordingEnabled, StemMixSettings recording)
    {
        ArgumentNullException.ThrowIfNull(stems);
        lock (_gate)
        {
            // The count is only checked when stems are loaded; without stems any count is accepted
            // and stored for later.
            if (_stems.Length > 0 && stems.Count != _stems.Length)
            {
                throw new ArgumentException("Stem setting count does not match loaded stems.", nameof(stems));
            }
            _masterPan = Math.Clamp(masterPan, -1, 1);
            // The restored snapshot disables normalization.
            _mainMix = main;
            _stemsEnabled = stemsEnabled;
            _stemMix = stems.ToArray();
            // The recording lane can only be restored as enabled while a recording is loaded.
            _recordingEnabled = recordingEnabled && _recording is not null;
            _recordingMix = recording;
            _normalizationGain = 1;
            _normalizationEnabled = false;
            UpdateMixer(source =>
            {
                source.SetNormalization(1, false);
                source.SetMasterPan(_masterPan);
                source.SetMainMix(_mainMix);
                if (_stems.Length > 0)
                {
                    source.SetStemMix(_stemsEnabled, _stemMix);
                }
                source.SetRecordingMix(_recordingEnabled, _recordingMix);
            });
        }
    }
    /// <summary>
    /// Checked each time it is read. ConfigureAudio can therefore add a buffered source for ASIO
    /// after a track is already open.
    /// </summary>
    private bool RequiresBufferedPlayback =>
        OperatingSystem.IsMacOS() || _audioConfiguration.Backend == AudioBackendKind.Asio;

    private void SeekSource(long frame)
    {
        // The transport wraps the seek. It is told the position actually reached, which falls back
        // to the requested frame only when no source exists.
        _continuation.UpdateSource(() =>
        {
        if (_bufferedSource is not null)
        {
            _bufferedSource.Seek(frame);
        }
        else
        {
            _source?.Seek(frame);
        }
        _continuation.ReportSeek(_bufferedSource?.PositionFrames ?? _source?.RenderedPositionFrames ?? frame);
        });
    }

    /// <summary>
    /// Gives the loop start, with negatives raised to 0, when a valid loop is enabled; otherwise 0.
    /// For example, a loop from -200 to 3000 ms starts at 0.
    /// </summary>
    private long PlaybackStartMilliseconds
    {
        get
        {
            if (!LoopEnabled || LoopEndMilliseconds <= LoopStartMilliseconds)
            {
                return 0;
            }
            return Math.Max(0, LoopStartMilliseconds);
        }
    }

    private void DisposeTrack()
    {
        // The transport and output are stopped before any source is disposed, so the device is not
        // reading a disposed provider.
        _continuation.PauseOrStop();
        _output?.Stop();
        _output?.Dispose();
        _output = null;
        _continuation.ClearSource();
        _bufferedSource?.Dispose();
        _bufferedSource = null;
        _source?.Dispose();
        _source = null;
        _audio?.Dispose();
        _audio = null;
        foreach (var stem in _stems) stem.Dispose();
        _stems = Array.Empty<NormalizedAudioFile>();
        _recording?.Dispose();
        _recording = null;
        _recordingStartFrame = 0;
        _recordingEnabled = false;
    }

    /// <summary>
    /// Math.Round rounds halves to even, so a 1.5 ms result becomes 2 and 2.5 ms also becomes 2.
    /// </summary>
    private static long FramesToMilliseconds(long frames)
    {
        return (long)Math.Round(frames * 1000.0 / NormalizedAudioImporter.SampleRate);
    }

    /// <summary>
    /// Both conversions use the importer's fixed sample rate, so positions from any source share
    /// one frame scale.
    /// </summary>
    private static long MillisecondsToFrames(long milliseconds)
    {
        return (long)Math.Round(milliseconds * NormalizedAudioImporter.SampleRate / 1000.0);
    }

    private bool IsCurrentPlayRequest(long intent, long track, IAudioOutput output)
    {
        lock (_gate)
        {
            // A request is current only when no Pause, Stop or other PlayAsync bumped the intent,
            // no Open changed the track, and the output was not replaced.
            return _playIntent == intent && _trackId == track && ReferenceEquals(_output, output);
        }
    }
}

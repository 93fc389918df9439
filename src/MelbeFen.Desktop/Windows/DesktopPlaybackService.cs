/*
 * Wraps a lazily created PlaybackSession for the desktop app. It forwards transport, mixer, loop
 * and recording calls to that session and returns neutral values (zero, empty, Stopped, false)
 * while no session exists. EnsureSession builds the session on first need: it applies the stored
 * audio configuration, binds optional playback authorization and subscribes to capture events.
 * Capture packets from the session or from a separately created standalone output both pass
 * through ForwardCaptureData, which applies the software input trim, updates the input meters and
 * re-raises CaptureData. Latency detection builds its own output that plays a burst signal,
 * timestamps the first output read and the first captured packet, and passes both to correlation.
 */
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Pro.Features;
using NAudio.Wave;
using System.Diagnostics;

namespace MelbeFen.Desktop;

public sealed class DesktopPlaybackService : IDisposable
{
    /// <summary>
    /// Invoked only by EnsureSession, once for each session it builds, including again after Open
    /// discards a session.
    /// </summary>
    private readonly Func<PlaybackSession> _sessionFactory;
    /// <summary>
    /// Used for standalone recording and latency calibration outputs; when null, both fall back to
    /// the WASAPI output factory.
    /// </summary>
    private readonly Func<AudioDeviceConfiguration, IAudioOutput>? _standaloneOutputFactory;
    /// <summary>
    /// Optional; when null, no authorization is ever bound to a session and restriction checks
    /// report unrestricted.
    /// </summary>
    private readonly DesktopAuthorizationState? _authorizationState;
    /// <summary>
    /// Bound to the current session by EnsureSession; Open disposes and clears it together with
    /// that session.
    /// </summary>
    private DesktopPlaybackAuthorization? _authorization;
    /// <summary>
    /// Last validated configuration; it is applied to every new session and lets ConfigureAudio
    /// skip unchanged requests.
    /// </summary>
    private AudioDeviceConfiguration _audioConfiguration = new();
    /// <summary>
    /// Null until EnsureSession runs; most members treat null as nothing loaded and return defaults
    /// rather than creating a session.
    /// </summary>
    private PlaybackSession? _session;
    /// <summary>
    /// Non-null while a standalone recording or input meter is running; StopStandaloneCapture
    /// clears it.
    /// </summary>
    private IAudioOutput? _standaloneOutput;
    /// <summary>
    /// Linear multiplier derived from InputTrimDecibels, where 1 means packets pass unchanged; it
    /// is read on the audio reader thread, hence Volatile access.
    /// </summary>
    private double _inputTrimGain = 1;
    /// <summary>
    /// Latest per-packet peaks, written on the capture thread by ForwardCaptureData and read
    /// through InputPeaks.
    /// </summary>
    private float _inputPeakLeft;
    private float _inputPeakRight;

    /// <summary>
    /// Cancelled first in Dispose, before any audio resources are released.
    /// </summary>
    private readonly CancellationTokenSource _disposal = new();

    /// <summary>
    /// Public entry point; sessions come from CreateDefaultSession and no authorization state is
    /// attached.
    /// </summary>
    public DesktopPlaybackService()
        : this(CreateDefaultSession)
    {
    }

    /// <summary>Cancelled when the service is disposed.</summary>
    public CancellationToken CancellationToken => _disposal.Token;

    /// <summary>
    /// The factory returns the same instance on every call, so a session discarded by Open cannot
    /// be replaced by a new one.
    /// </summary>
    internal DesktopPlaybackService(PlaybackSession session)
        : this(() => session, null) { }

    internal DesktopPlaybackService(PlaybackSession session, DesktopAuthorizationState? authorizationState)
        : this(() => session, authorizationState) { }

    /// <summary>Creates a desktop playback service with an injected standalone recording output seam.</summary>
    /// <param name="session">The playback session to expose.</param>
    /// <param name="standaloneOutputFactory">Factory used when recording without active playback.</param>
    internal DesktopPlaybackService(
        PlaybackSession session,
        Func<AudioDeviceConfiguration, IAudioOutput> standaloneOutputFactory)
        : this(() => session, null)
    {
        // Here a null factory is rejected, whereas in the other constructors a null factory means
        // the WASAPI default.
        _standaloneOutputFactory = standaloneOutputFactory ??
                                   throw new ArgumentNullException(nameof(standaloneOutputFactory));
    }

    /// <summary>Creates a desktop playback service with a deferred playback session factory.</summary>
    /// <param name="sessionFactory">Factory used when the session is first required.</param>
    internal DesktopPlaybackService(Func<PlaybackSession> sessionFactory, DesktopAuthorizationState? authorizationState = null)
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
        _authorizationState = authorizationState;
    }

    /// <summary>
    /// Prefers the bound authorization's CanStart; before a session is bound it falls back to the
    /// state's CanBeginPlayback. With neither present, playback is not restricted.
    /// </summary>
    public bool IsAuthorizationRestricted => _authorization is not null
        ? !_authorization.CanStart
        : _authorizationState is not null && !_authorizationState.CanBeginPlayback;

    /// <summary>Determines whether a Pro operation has its required current authorization.</summary>
    internal bool CanBeginProOperation =>
        !LicensingEndpointPolicy.CommercialPaid || (_authorizationState?.CanBeginPlayback ?? false);

    /// <summary>
    /// True only when a bound authorization reports it; Open then rebuilds the session and
    /// authorization.
    /// </summary>
    internal bool RequiresAuthorizationReload => _authorization?.NeedsReplacement ?? false;
    internal const string ProOperationAuthorizationMessage =
        "Pro authorization is no longer active. Renew or activate this installation before starting new Pro work. Your existing work is preserved.";

    /// <summary>
    /// Selects the reopen-to-resume text when the authorization only needs replacing, and the
    /// activation text otherwise.
    /// </summary>
    public string AuthorizationMessage => _authorization?.NeedsReplacement == true
        ? "Authorization is active. Reopen the track to resume playback. Your edits are preserved."
        : "Authorization is no longer active. Only the current loop pass or track may finish. Further playback requires activation. Your edits are preserved; use License and activation to recover.";
    /// <summary>
    /// These read-only pass-throughs never create a session; without one they report zero, empty,
    /// Stopped or false.
    /// </summary>
    public long PositionMilliseconds => _session?.PositionMilliseconds ?? 0;
    public long LengthMilliseconds => _session?.LengthMilliseconds ?? 0;
    public AudioOutputState State => _session?.State ?? AudioOutputState.Stopped;
    public string? PlaybackError => _session?.PlaybackError;
    public IReadOnlyList<float> WaveformPeaks => _session?.WaveformPeaks ?? [];
    public long LoopStartMilliseconds => _session?.LoopStartMilliseconds ?? 0;
    public long LoopEndMilliseconds => _session?.LoopEndMilliseconds ?? 0;
    public bool LoopEnabled => _session?.LoopEnabled ?? false;
    public bool HasEnded => _session?.HasEnded ?? false;
    public (float Left, float Right) OutputPeaks => _session?.OutputPeaks ?? (0, 0);
    public (float Left, float Right) InputPeaks => (
        Volatile.Read(ref _inputPeakLeft),
        Volatile.Read(ref _inputPeakRight));
    public IReadOnlyList<float> RecordingWaveformPeaks => _session?.RecordingWaveformPeaks ?? [];
    /// <summary>
    /// Unlike the neighbouring properties, this one creates the session if it does not exist yet.
    /// </summary>
    public string? FfmpegPath => EnsureSession().FfmpegPath;
    /// <summary>
    /// Counts capture on either path: the session's or the standalone endpoint's.
    /// </summary>
    public bool IsCapturing => _session?.IsCapturing == true ||
                               (_standaloneOutput as IAudioCaptureEndpoint)?.IsCapturing == true;
    /// <summary>
    /// Precedence: the standalone endpoint's buffer, then the session's buffer, then the configured
    /// value.
    /// </summary>
    public int EffectiveBufferMilliseconds =>
        (_standaloneOutput as IAudioCaptureEndpoint)?.EffectiveBufferMilliseconds
        ?? _session?.EffectiveBufferMilliseconds
        ?? _audioConfiguration.BufferMilliseconds;

    /// <summary>Raised on the audio reader thread; the lane renderer marshals display work.</summary>
    public event EventHandler<AudioCapturePacket>? CaptureData;

    /// <summary>Raised when an explicit or error-driven capture stop has completed.</summary>
    public event EventHandler<AudioCaptureStoppedEventArgs>? CaptureStopped;

    /// <summary>
    /// When the authorization needs replacing, the old session and authorization are disposed, so
    /// EnsureSession builds a fresh session bound to a fresh authorization before the path is
    /// opened.
    /// </summary>
    public void Open(string path, bool stopPlayback = false)
    {
        if (_authorization?.NeedsReplacement == true)
        {
            _authorization.Dispose();
            _authorization = null;
            _session?.Dispose();
            _session = null;
        }
        EnsureSession().Open(path, stopPlayback);
    }

    /// <summary>
    /// Returns false without a session and does not create one. Restriction is checked again after
    /// the start, so a restriction that appears meanwhile makes the result false; playback is not
    /// stopped here.
    /// </summary>
    public bool Play() => !IsAuthorizationRestricted && (_session?.Play() ?? false) && !IsAuthorizationRestricted;

    public async Task<bool> PlayAsync() =>
        !IsAuthorizationRestricted && _session is { } session && await session.PlayAsync() && !IsAuthorizationRestricted;

    /// <summary>
    /// Without a session this reports failure with frame 0.
    /// </summary>
    public bool TryGetPositionFrameAtTimestamp(long timestamp, long timestampFrequency, out long frame)
    {
        if (_session is not null)
        {
            return _session.TryGetPositionFrameAtTimestamp(timestamp, timestampFrequency, out frame);
        }

        frame = 0;
        return false;
    }

    public void Pause() => _session?.Pause();
    public void Stop() => _session?.Stop();

    /// <summary>
    /// The seek is ignored when no session exists.
    /// </summary>
    public void SeekMilliseconds(long milliseconds)
    {
        if (_session is not null)
        {
            _session.PositionMilliseconds = milliseconds;
        }
    }

    public void SetProcessing(double speed, int semitones, int cents = 0) => _session?.SetProcessing(speed, semitones, cents);
    public void SetVolume(double volume, bool muted) => _session?.SetVolume(volume, muted);
    public void SetNormalization(double gain, bool enabled) => _session?.SetNormalization(gain, enabled);
    /// <summary>
    /// These throw instead of returning a default, because a gain computed without loaded audio
    /// would be meaningless to the caller.
    /// </summary>
    public double CalculatePeakNormalizationGain() =>
        (_session ?? throw new InvalidOperationException("Load an audio track before normalizing.")).CalculatePeakNormalizationGain();

    public double CalculateRecordingPeakNormalizationGain() =>
        (_session ?? throw new InvalidOperationException("Record audio before normalizing the Audio lane."))
        .CalculateRecordingPeakNormalizationGain();

    public double CalculateStemPeakNormalizationGain(int stemIndex) =>
        (_session ?? throw new InvalidOperationException("Load the selected stem before normalizing it."))
        .CalculateStemPeakNormalizationGain(stemIndex);
    public void SetEqualizer(bool enabled, IReadOnlyList<double> gains) => _session?.SetEqualizer(enabled, gains);
    public IReadOnlyList<IReadOnlyList<float>> LoadCachedStems(string sourcePath, string stemDirectory) =>
        _session?.LoadCachedStems(sourcePath, stemDirectory) ?? [];
    public string? StemSourcePath(int stemIndex) => _session?.StemSourcePath(stemIndex);
    public void SetStemMix(bool enabled, IReadOnlyList<StemMixSettings> settings) => _session?.SetStemMix(enabled, settings);

    /// <summary>Applies all independent audio lanes plus global pan atomically.</summary>
    public void SetMixerState(
        double masterPan,
        StemMixSettings main,
        bool stemsEnabled,
        IReadOnlyList<StemMixSettings> stems,
        bool recordingEnabled,
        StemMixSettings recording)
        => _session?.SetMixerState(masterPan, main, stemsEnabled, stems, recordingEnabled, recording);

    public void SetMainMix(StemMixSettings settings) => _session?.SetMainMix(settings);

    public void SetRecordingMix(bool enabled, StemMixSettings settings) =>
        _session?.SetRecordingMix(enabled, settings);

    public IReadOnlyList<float> LoadRecording(
        string sourcePath,
        string synchronizedPath,
        long sourceStartFrame) =>
        _session?.LoadRecording(sourcePath, synchronizedPath, sourceStartFrame) ?? [];

    public void SetMasterPan(double pan) => _session?.SetMasterPan(pan);
    public long BufferedUnderrunCount => _session?.BufferedUnderrunCount ?? 0;
    public bool EnforceLoop() => _session?.EnforceLoop() ?? false;

    /// <summary>
    /// Validates first and ignores an identical request. The comparison then swaps in the current
    /// trim, so a trim-only change skips session reconfiguration, because trim is applied in
    /// software. For example, if trim goes from 0 to 6 dB with all else equal, the session is
    /// untouched and the gain becomes about 1.995. Without a session the configuration is only
    /// stored, and EnsureSession applies it later.
    /// </summary>
    public void ConfigureAudio(AudioDeviceConfiguration configuration)
    {
        configuration = configuration.Validate();
        if (configuration == _audioConfiguration)
        {
            return;
        }

        if (configuration with { InputTrimDecibels = _audioConfiguration.InputTrimDecibels } !=
            _audioConfiguration && _session is not null)
        {
            _session.ConfigureAudio(configuration);
        }

        _audioConfiguration = configuration;
        Volatile.Write(ref _inputTrimGain, DecibelsToGain(configuration.InputTrimDecibels));
    }
    /// <summary>Updates the software input gain applied to later capture packets without reopening input.</summary>
    /// <param name="decibels">Input trim in decibels.</param>
    public void SetInputTrim(double decibels)
    {
        // The stored configuration is validated. The gain is computed from the passed decibels and
        // clamped by DecibelsToGain's own ±24 dB limit.
        _audioConfiguration = (_audioConfiguration with { InputTrimDecibels = decibels }).Validate();
        Volatile.Write(ref _inputTrimGain, DecibelsToGain(decibels));
    }
    /// <summary>
    /// Creates the session if needed, so recording can start before any track is opened.
    /// </summary>
    public void StartCapture(bool monitoringEnabled, double monitorLevelDecibels)
    {
        EnsureSession().StartCapture(monitoringEnabled, monitorLevelDecibels);
    }

    /// <summary>
    /// Stops both capture paths; either one may already be inactive.
    /// </summary>
    public void StopCapture()
    {
        _session?.StopCapture();
        StopStandaloneCapture();
    }

    /// <summary>
    /// Allows only one standalone output at a time. The output is fed endless silence, so it plays
    /// nothing audible while capturing. A backend without capture support is disposed before the
    /// exception is thrown.
    /// </summary>
    public void StartStandaloneCapture(bool monitoringEnabled, double monitorLevelDecibels)
    {
        if (_standaloneOutput is not null)
        {
            throw new InvalidOperationException("A standalone recording is already active.");
        }
        // The injected factory takes precedence over the WASAPI default and receives the current
        // configuration.
        IAudioOutput output = _standaloneOutputFactory?.Invoke(_audioConfiguration) ??
                              new MelbeFen.Platform.Windows.WasapiAudioOutputFactory().Create(_audioConfiguration);
        output.Initialize(new InfiniteSilenceProvider());
        if (output is not IAudioCaptureEndpoint capture)
        {
            output.Dispose();
            throw new NotSupportedException("The selected audio backend does not support recording.");
        }
        // Routing through ForwardCaptureData gives standalone packets the same trim and metering
        // as session capture.
        capture.CaptureData += (_, packet) => ForwardCaptureData(packet);
        capture.CaptureStopped += (_, stopped) => CaptureStopped?.Invoke(this, stopped);
        capture.MonitorLevelDecibels = monitorLevelDecibels;
        capture.MonitoringEnabled = monitoringEnabled;
        // The field is assigned before capture starts, so IsCapturing and StopStandaloneCapture
        // see the output as soon as packets can arrive.
        _standaloneOutput = output;
        capture.StartCapture();
        output.Play();
    }

    /// <summary>Starts recording and waits for the first packet, without entering latency calibration.</summary>
    public async Task StartCaptureReadyAsync(
        bool monitoringEnabled,
        double monitorLevelDecibels,
        CancellationToken cancellationToken = default)
    {
        // If any capture is already active, this returns at once without waiting for a packet.
        if (IsCapturing)
        {
            return;
        }
        // Continuations run asynchronously so the awaiting code does not execute on the audio
        // reader thread inside the event raise.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first packet completes the wait; later packets make TrySetResult a no-op.
        EventHandler<AudioCapturePacket> handler = (_, _) => ready.TrySetResult();
        CaptureData += handler;
        try
        {
            StartCapture(monitoringEnabled, monitorLevelDecibels);
            // Throws TimeoutException after five seconds without a packet, or
            // OperationCanceledException on cancellation; the handler is removed either way.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
        }
        finally
        {
            CaptureData -= handler;
        }
    }
    /// <summary>Starts continuous capture solely to feed the input-only meter.</summary>
    public async Task StartInputMeterReadyAsync(CancellationToken cancellationToken = default)
    {
        if (IsCapturing)
        {
            return;
        }
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<AudioCapturePacket> handler = (_, _) => ready.TrySetResult();
        CaptureData += handler;
        try
        {
            // Runs as a standalone meter: monitoring off, with the monitor level at -60 dB.
            StartStandaloneCapture(false, -60);
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
        }
        finally
        {
            CaptureData -= handler;
        }
    }
    public async Task<AudioLatencyCalibrationResult> DetectLatencyAsync(
        AudioDeviceConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        // The request's own configuration is used throughout, not the stored one.
        configuration = configuration.Validate();
        // Refuses while a standalone recording holds an output, because calibration opens its own
        // output and capture.
        if (_standaloneOutput is not null)
        {
            return AudioLatencyCalibrationResult.Failure("Stop recording before detecting latency.");
        }
        // Playback is paused for the measurement; the finally block resumes it through Play, which
        // still applies the authorization checks.
        bool wasPlaying = State == AudioOutputState.Playing;
        Pause();
        // The channel count comes from ChannelMode converted to int; the same value is used later
        // to split captured frames.
        var signal = CalibrationSignal.Create(configuration.SampleRate, (int)configuration.ChannelMode);
        IAudioOutput captureOutput = _standaloneOutputFactory?.Invoke(configuration) ??
                                     new MelbeFen.Platform.Windows.WasapiAudioOutputFactory().Create(configuration);
        // Both names refer to the same object, so the ReferenceEquals branches in the finally
        // block do not run.
        var playback = captureOutput;
        var capture = captureOutput as IAudioCaptureEndpoint;
        if (capture is null)
        {
            captureOutput.Dispose();
            return AudioLatencyCalibrationResult.Failure("Selected input does not support latency detection.");
        }
        // The lock guards samples, collecting and firstCaptureStartTimestamp, which are shared
        // between the capture thread and this method.
        var gate = new object();
        var samples = new List<float>();
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool collecting = false;
        long firstCaptureStartTimestamp = 0;
        capture.CaptureData += (_, packet) =>
        {
            // Any packet signals readiness, even one that arrives before collecting is switched
            // on.
            ready.TrySetResult();
            lock (gate)
            {
                if (!collecting)
                {
                    return;
                }
                // A value of 0 means unset. A packet start timestamp is rescaled to Stopwatch
                // ticks. Without one, the start is estimated as now minus the packet's duration;
                // for example, 480 frames at 48000 Hz places it 10 ms earlier.
                if (firstCaptureStartTimestamp == 0)
                {
                    firstCaptureStartTimestamp = packet.HasStartTimestamp
                        ? (long)Math.Round(packet.StartTimestamp * (double)Stopwatch.Frequency / packet.TimestampFrequency)
                        : Stopwatch.GetTimestamp() - (long)Math.Round(packet.Frames / (double)packet.SampleRate * Stopwatch.Frequency);
                }
                int inputChannels = (int)configuration.ChannelMode;
                // Each frame is reduced to its largest-magnitude sample, keeping the sign; a
                // stereo frame of (0.2, -0.5) yields -0.5. A trailing partial frame is dropped.
                for (int i = 0; i + inputChannels <= packet.Samples.Length; i += inputChannels)
                {
                    float mono = packet.Samples[i];
                    for (int channel = 1; channel < inputChannels; channel++)
                    {
                        float sample = packet.Samples[i + channel];
                        if (Math.Abs(sample) > Math.Abs(mono))
                        {
                            mono = sample;
                        }
                    }
                    samples.Add(mono);
                }
            }
        };
        try
        {
            // The provider is attached first, then the buffers are reset under the lock, and only
            // then does capture start, so no stale data is counted.
            captureOutput.Initialize(signal.Provider);
            lock (gate)
            {
                samples.Clear();
                firstCaptureStartTimestamp = 0;
                collecting = true;
            }
            capture.StartCapture();
            captureOutput.Play();
            // Waits up to five seconds for the first packet; a timeout is turned into the failure
            // result in the catch block.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            // Waits for the 1.5-second signal plus a 1.2-second margin, so delayed bursts still
            // reach the capture buffer.
            await Task.Delay(signal.Duration + TimeSpan.FromMilliseconds(1200), cancellationToken);
            float[] captured;
            long capturedFirstTimestamp;
            lock (gate)
            {
                // Collection is stopped and the data snapshotted in one locked step, so the copied
                // samples and timestamp belong together.
                collecting = false;
                captured = samples.ToArray();
                capturedFirstTimestamp = firstCaptureStartTimestamp;
            }
            long outputTimestamp = signal.Provider.FirstReadTimestamp;
            // Zero means one stream never recorded its start, so the two clocks cannot be related.
            if (capturedFirstTimestamp == 0 || outputTimestamp == 0)
            {
                return AudioLatencyCalibrationResult.Failure(
                    "Calibration streams did not establish a shared timeline.");
            }
            // Converts the tick difference to milliseconds. For example, a capture start of
            // 1,050,000 ticks against an output start of 1,000,000 ticks at 10,000,000 ticks per
            // second gives 5 ms.
            double rawOffsetMilliseconds =
                (capturedFirstTimestamp - outputTimestamp) * 1000.0 / Stopwatch.Frequency;
            // Correlates the mono reference with the captured samples from the raw offset, then
            // lets IncludeOutputPeriod adjust the result using the configuration.
            return AudioLatencyCompensation.IncludeOutputPeriod(
                AudioLatencyCorrelation.Measure(
                    signal.MonoReference, captured, configuration.SampleRate,
                    1000, rawOffsetMilliseconds),
                configuration);
        }
        catch (TimeoutException)
        {
            // Only the first-packet wait raises TimeoutException here; cancellation is not caught
            // and propagates to the caller.
            return AudioLatencyCalibrationResult.Failure(
                "No input signal arrived. Check input device and microphone permission.");
        }
        finally
        {
            // Collection is disabled before teardown, so late packets from the stopping capture
            // are ignored.
            lock (gate)
            {
                collecting = false;
            }
            capture.StopCapture();
            captureOutput.Stop();
            if (!ReferenceEquals(playback, captureOutput))
            {
                playback.Stop();
            }
            captureOutput.Dispose();
            if (!ReferenceEquals(playback, captureOutput))
            {
                playback.Dispose();
            }
            if (wasPlaying)
            {
                Play();
            }
        }
    }

    /// <summary>
    /// The field is cleared first, so IsCapturing turns false and a new standalone capture may
    /// start; the call does nothing when no output exists.
    /// </summary>
    public void StopStandaloneCapture()
    {
        IAudioOutput? output = _standaloneOutput;
        _standaloneOutput = null;
        (output as IAudioCaptureEndpoint)?.StopCapture();
        output?.Stop();
        output?.Dispose();
    }

    /// <summary>
    /// Each call builds a new catalog from the stored configuration and the session's active ASIO
    /// driver, if a session exists.
    /// </summary>
    public AudioDeviceCatalogSnapshot RefreshAudioDevices() =>
        new MelbeFen.Platform.Windows.WindowsAudioDeviceCatalog(_audioConfiguration, _session?.ActiveAsioDriver).Refresh();

    public AsioDriverDescriptor GetAsioDriverDetails(string driverName) =>
        new MelbeFen.Platform.Windows.WindowsAudioDeviceCatalog(_audioConfiguration, _session?.ActiveAsioDriver)
            .GetAsioDriverDetails(driverName);

    /// <summary>Opens the selected driver's settings panel without changing the configured backend.</summary>
    public string? ShowAsioControlPanel(string driverName)
    {
        try
        {
            // Uses a catalog without any configuration or active driver; any exception becomes a
            // message string instead of propagating.
            return new MelbeFen.Platform.Windows.WindowsAudioDeviceCatalog(null, null).ShowAsioControlPanel(driverName);
        }
        catch (Exception ex)
        {
            return $"Could not open ASIO driver settings: {ex.Message}";
        }
    }

    public bool SetLoopStart()
    {
        // A zero length also covers the no-session case, which makes the null-forgiving session
        // access below reachable only with a session.
        if (LengthMilliseconds <= 0)
        {
            return false;
        }

        // If the existing end is not after the new start, the end becomes start plus one second,
        // capped at the length. For example, with a length of 60000, a position of 59500 and an
        // end of 0, the end becomes 60000. The enabled flag is kept as it was.
        long start = Math.Clamp(PositionMilliseconds, 0, LengthMilliseconds);
        long end = _session!.LoopEndMilliseconds;
        if (end <= start)
        {
            end = Math.Min(LengthMilliseconds, start + 1000);
        }

        if (!PlaybackTimeline.IsValidLoop(start, end, LengthMilliseconds))
        {
            return false;
        }

        _session.SetLoop(_session.LoopEnabled, start, end);
        return true;
    }

    public bool SetLoopEnd()
    {
        // Without a session the length is 0, so the clamp yields 0 and the check below returns
        // false.
        long end = Math.Clamp(PositionMilliseconds, 0, LengthMilliseconds);
        if (_session is null || !PlaybackTimeline.IsValidLoop(_session.LoopStartMilliseconds, end, LengthMilliseconds))
        {
            return false;
        }

        _session.LoopEndMilliseconds = end;
        return true;
    }

    public bool SetLoopEnabled(bool enabled)
    {
        // With no session, disabling counts as success and enabling fails.
        if (_session is null)
        {
            return !enabled;
        }

        // Only enabling is validated; a loop can always be disabled.
        if (enabled && !PlaybackTimeline.IsValidLoop(
                _session.LoopStartMilliseconds, _session.LoopEndMilliseconds, LengthMilliseconds))
        {
            return false;
        }

        _session.LoopEnabled = enabled;
        return true;
    }

    public void ClearLoop()
    {
        if (_session is null)
        {
            return;
        }

        // A disabled loop spanning 0 to 0 stands for no loop.
        _session.SetLoop(enabled: false, 0, 0);
    }

    public bool SetLoop(long startMilliseconds, long endMilliseconds, bool enabled)
    {
        // Without a session, or for a range PlaybackTimeline rejects, the request is refused and
        // the current loop is left unchanged.
        if (_session is null || !PlaybackTimeline.IsValidLoop(startMilliseconds, endMilliseconds, LengthMilliseconds))
        {
            return false;
        }

        _session.SetLoop(enabled, startMilliseconds, endMilliseconds);
        return true;
    }

    /// <summary>
    /// Cancels the token, then releases authorization, the standalone output and the session, in
    /// that order.
    /// </summary>
    public void Dispose()
    {
        _disposal.Cancel();
        _authorization?.Dispose();
        StopStandaloneCapture();
        _session?.Dispose();
    }

    /// <summary>
    /// The session is configured, authorization is bound and events are subscribed before any field
    /// is assigned. On failure both objects are disposed and the exception is rethrown, leaving
    /// _session null so the next call retries.
    /// </summary>
    private PlaybackSession EnsureSession()
    {
        if (_session is not null)
        {
            return _session;
        }

        PlaybackSession session = _sessionFactory();
        DesktopPlaybackAuthorization? authorization = null;
        try
        {
            session.ConfigureAudio(_audioConfiguration);
            authorization = _authorizationState?.BindPlayback(session);
            session.CaptureData += (_, packet) => ForwardCaptureData(packet);
            session.CaptureStopped += (_, stopped) => CaptureStopped?.Invoke(this, stopped);
            _authorization = authorization;
            _session = session;
            return session;
        }
        catch
        {
            authorization?.Dispose();
            session.Dispose();
            throw;
        }
    }

    private static PlaybackSession CreateDefaultSession()
    {
        return new PlaybackSession(
            new NormalizedAudioImporter(),
            // Composition at the desktop root keeps audio infrastructure out of the portable core.
            new MelbeFen.Platform.Windows.WasapiAudioOutputFactory());
    }

    /// <summary>
    /// Runs on the capture thread. When trim differs from 1, the samples are copied so the source
    /// buffer is not altered, then scaled and clamped to [-1, 1]; a trim of 2 turns 0.6 into 1.0.
    /// The rebuilt packet keeps its rate, channels and timestamps.
    /// </summary>
    private void ForwardCaptureData(AudioCapturePacket packet)
    {
        double trim = Volatile.Read(ref _inputTrimGain);
        var samples = packet.Samples;
        if (Math.Abs(trim - 1) > 0.000001)
        {
            samples = [.. packet.Samples];
            for (int index = 0; index < samples.Length; index++)
            {
                samples[index] = Math.Clamp((float)(samples[index] * trim), -1f, 1f);
            }
            packet = new AudioCapturePacket(
                samples, packet.SampleRate, packet.Channels, packet.StartTimestamp, packet.TimestampFrequency);
        }
        float left = 0, right = 0;
        // A channel count below 1 is treated as mono. Left peaks come from channel 0 and right
        // peaks from channel 1; mono input feeds both meters from the same sample.
        int channels = Math.Max(1, packet.Channels);
        for (int index = 0; index < samples.Length; index += channels)
        {
            left = Math.Max(left, Math.Abs(samples[index]));
            right = channels > 1 && index + 1 < samples.Length
                ? Math.Max(right, Math.Abs(samples[index + 1]))
                : Math.Max(right, Math.Abs(samples[index]));
        }
        Volatile.Write(ref _inputPeakLeft, left);
        Volatile.Write(ref _inputPeakRight, right);
        CaptureData?.Invoke(this, packet);
    }

    /// <summary>
    /// Clamps to ±24 dB before converting; -6 dB gives about 0.501, and 24 dB gives about 15.85.
    /// </summary>
    private static double DecibelsToGain(double decibels) =>
        Math.Pow(10, Math.Clamp(decibels, -24d, 24d) / 20d);

    /// <summary>
    /// Provider plays the interleaved signal, MonoReference is the template for correlation, and
    /// Duration matches the 1.5 seconds of samples.
    /// </summary>
    private sealed record CalibrationSignal(
        ArraySampleProvider Provider,
        float[] MonoReference,
        TimeSpan Duration)
    {
        /// <summary>Builds a short multichannel signal with sparse, irregularly spaced 1.8 kHz bursts.</summary>
        public static CalibrationSignal Create(int sampleRate, int channels)
        {
            // At 48000 Hz this is 72000 frames. Each onset in milliseconds maps to a frame index,
            // so 237 ms becomes frame 11376, and each 9 ms burst spans 432 frames.
            int samples = (int)(sampleRate * 1.5);
            var mono = new float[samples];
            int[] burstOnsetsMilliseconds = [100, 237, 511, 889, 1217];
            foreach (int onsetMilliseconds in burstOnsetsMilliseconds)
            {
                int start = onsetMilliseconds * sampleRate / 1000;
                const double burstMilliseconds = 9;
                int length = (int)(sampleRate * burstMilliseconds / 1000);
                for (int offset = 0; offset < length && start + offset < mono.Length; offset++)
                {
                    // A Hann window shapes an 1800 Hz sine at 0.45 amplitude; the bounds check
                    // stops a burst at the end of the array.
                    double window = 0.5 - 0.5 * Math.Cos(Math.PI * 2 * offset / Math.Max(1, length - 1));
                    mono[start + offset] = (float)(0.45 * window * Math.Sin(Math.PI * 2 * 1800 * offset / sampleRate));
                }
            }
            // The same mono signal is copied to every channel.
            var interleaved = new float[mono.Length * channels];
            for (int frame = 0; frame < mono.Length; frame++)
                for (int channel = 0; channel < channels; channel++)
                    interleaved[frame * channels + channel] = mono[frame];
            return new CalibrationSignal(
                new ArraySampleProvider(interleaved, sampleRate, channels),
                mono,
                TimeSpan.FromSeconds(1.5));
        }
    }

    /// <summary>
    /// Plays the array once and then zeros. It records the Stopwatch time of the first read, which
    /// DetectLatencyAsync uses as the output start.
    /// </summary>
    private sealed class ArraySampleProvider : ISampleProvider
    {
        private readonly float[] _samples;
        private int _position;
        private long _firstReadTimestamp;

        /// <summary>The stopwatch timestamp at which the first audio read began.</summary>
        public long FirstReadTimestamp => Interlocked.Read(ref _firstReadTimestamp);

        public ArraySampleProvider(float[] samples, int sampleRate, int channels)
        {
            _samples = samples;
            WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // CompareExchange against 0 means only the first read stores a timestamp; later reads
            // leave it unchanged.
            Interlocked.CompareExchange(ref _firstReadTimestamp, Stopwatch.GetTimestamp(), 0);
            int copied = Math.Min(count, _samples.Length - _position);
            if (copied > 0)
            {
                Array.Copy(_samples, _position, buffer, offset, copied);
            }
            if (copied < count)
            {
                Array.Clear(buffer, offset + copied, count - copied);
            }
            _position += copied;
            // The full count is reported even past the end of the array, so the output keeps
            // running on silence instead of ending.
            return count;
        }
    }

    /// <summary>
    /// Supplies endless silence so a standalone output can run purely for capture; the default
    /// format is 48 kHz stereo float.
    /// </summary>
    private sealed class InfiniteSilenceProvider(int sampleRate = 48_000, int channels = 2) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        public int Read(float[] buffer, int offset, int count)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }
    }
}

/*
 * Wraps one lazily created playback session and an optional standalone capture endpoint behind a
 * single desktop-facing service, adding authorization gating, input trim and metering, loop
 * editing, and output-to-input latency calibration. Most playback members pass through to the
 * session and return neutral defaults when no session exists yet. EnsureSession builds the session
 * on first need, applies the stored audio configuration, and binds authorization to it. Capture
 * packets from either the session or the standalone endpoint go through ForwardCaptureData, which
 * applies trim gain, updates input peaks and raises CaptureData. Dispose cancels the shared token
 * before tearing down authorization, capture and session.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Licensing;
using MelbeFen.Pro.Features;
using AudioDeviceConfiguration = MelbeFen.Audio.SoundTouch.AudioDeviceConfiguration;
using AudioSourceKind = MelbeFen.Audio.SoundTouch.AudioSourceKind;
using System.Collections.Generic;
using NAudio.Wave;

namespace MelbeFen.Desktop;

public sealed class DesktopPlaybackService : IDisposable
{
    /// <summary>
    /// Called by EnsureSession whenever no session exists, including after Open drops a session
    /// whose authorization needs replacement.
    /// </summary>
    private readonly Func<PlaybackSession> _sessionFactory;
    /// <summary>
    /// When set, StartStandaloneCapture uses this instead of building a Core Audio endpoint and
    /// skips the operating-system check.
    /// </summary>
    private readonly Func<AudioDeviceConfiguration, IAudioOutput>? _standaloneOutputFactory;
    /// <summary>
    /// Null means playback is never authorization-restricted and CanBeginProOperation depends only
    /// on the licensing policy.
    /// </summary>
    private readonly DesktopAuthorizationState? _authorizationState;
    /// <summary>
    /// Authorization bound to the current session; replaced together with the session.
    /// </summary>
    private DesktopPlaybackAuthorization? _authorization;
    internal const string ProOperationAuthorizationMessage =
        "Pro authorization is no longer active. Renew or activate this installation before starting new Pro work. Your existing work is preserved.";
    private PlaybackSession? _session;
    private IAudioOutput? _standaloneOutput;
    /// <summary>
    /// Latest input peaks, written by ForwardCaptureData and read through InputPeaks with volatile
    /// access because capture callbacks and readers may run on different threads.
    /// </summary>
    private float _inputPeakLeft;
    private float _inputPeakRight;
    /// <summary>
    /// Its token is exposed as CancellationToken and is cancelled first in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _disposal = new();

    public DesktopPlaybackService()
        : this(CreateDefaultSession)
    {
    }

    /// <summary>Cancelled when the service is disposed.</summary>
    public CancellationToken CancellationToken => _disposal.Token;

    internal DesktopPlaybackService(
        PlaybackSession session)
        : this(() => session, null)
    {
    }

    internal DesktopPlaybackService(
        PlaybackSession session,
        DesktopAuthorizationState? authorizationState)
        : this(() => session, authorizationState)
    {
    }

    internal DesktopPlaybackService(
        PlaybackSession session,
        Func<AudioDeviceConfiguration, IAudioOutput> standaloneOutputFactory)
        : this(() => session, null)
    {
        // Rejects a null factory here because a null value would make StartStandaloneCapture fall
        // back to the Core Audio path.
        _standaloneOutputFactory =
            standaloneOutputFactory ??
            throw new ArgumentNullException(nameof(standaloneOutputFactory));
    }

    /// <summary>
    /// Initial configuration: shared WASAPI backend, no chosen devices, system loopback source,
    /// stereo, 48 kHz, 24-bit PCM. It is pushed into each new session by EnsureSession and updated
    /// by ConfigureAudio and SetInputTrim.
    /// </summary>
    private AudioDeviceConfiguration _audioConfiguration =
        new(AudioBackendKind.WasapiShared,
            null,
            null,
            AudioSourceKind.SystemLoopback,
            RecordingChannelMode.Stereo,
            48_000,
            MelbeFen.Audio.SoundTouch.PcmBitDepth.Pcm24,
            100);
    /// <summary>
    /// Linear multiplier derived from InputTrimDecibels, applied to captured samples in
    /// ForwardCaptureData.
    /// </summary>
    private double _inputTrimGain = 1;

    internal DesktopPlaybackService(
        Func<PlaybackSession> sessionFactory,
        DesktopAuthorizationState? authorizationState = null)
    {
        _sessionFactory = sessionFactory ??
            throw new ArgumentNullException(nameof(sessionFactory));
        _authorizationState = authorizationState;
    }

    /// <summary>
    /// Before a session has bound an authorization the state's CanBeginPlayback decides; afterwards
    /// the binding's CanStart decides.
    /// </summary>
    public bool IsAuthorizationRestricted =>
        _authorizationState is not null &&
        (_authorization is null
            ? !_authorizationState.CanBeginPlayback
            : !_authorization.CanStart);

    /// <summary>
    /// True whenever the licensing policy is not the paid commercial one; otherwise a missing
    /// authorization state counts as not allowed.
    /// </summary>
    internal bool CanBeginProOperation =>
        !LicensingEndpointPolicy.CommercialPaid ||
        (_authorizationState?.CanBeginPlayback ?? false);

    internal bool RequiresAuthorizationReload =>
        _authorization?.NeedsReplacement ?? false;

    /// <summary>
    /// Chooses recovery text: a replacement-needed binding means reopening the track will bind a
    /// fresh authorization, as Open does.
    /// </summary>
    public string AuthorizationMessage =>
        _authorization?.NeedsReplacement == true
            ? "Authorization is active. Reopen the track to resume playback. Your edits are preserved."
            : "Authorization is no longer active. Only the current loop pass or track may finish. Further playback requires activation. Your edits are preserved; use License and activation to recover.";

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

    /// <summary>
    /// Volatile reads pair with the volatile writes in ForwardCaptureData.
    /// </summary>
    public (float Left, float Right) InputPeaks =>
        (Volatile.Read(ref _inputPeakLeft),
         Volatile.Read(ref _inputPeakRight));
    public IReadOnlyList<float> RecordingWaveformPeaks =>
        _session?.RecordingWaveformPeaks ?? [];
    /// <summary>
    /// Reading this creates the session if none exists yet.
    /// </summary>
    public string FfmpegPath => EnsureSession().FfmpegPath;
    /// <summary>
    /// True when either the session or the standalone endpoint is capturing.
    /// </summary>
    public bool IsCapturing =>
        _session?.IsCapturing == true ||
        _standaloneOutput is IAudioCaptureEndpoint { IsCapturing: true };
    /// <summary>
    /// Standalone endpoint takes priority, then the session, then the configured buffer size when
    /// nothing is running.
    /// </summary>
    public int EffectiveBufferMilliseconds =>
        _standaloneOutput is IAudioCaptureEndpoint endpoint
            ? endpoint.EffectiveBufferMilliseconds
            : _session?.EffectiveBufferMilliseconds
              ?? _audioConfiguration.BufferMilliseconds;
    public event EventHandler<AudioCapturePacket>? CaptureData;
    public event EventHandler<AudioCaptureStoppedEventArgs>? CaptureStopped;

    public void Open(string path, bool stopPlayback = false)
    {
        // A binding that needs replacement is discarded along with its session, so EnsureSession
        // below builds a new session and binds a fresh authorization to it.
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
    /// Restriction is checked before and after starting: when restricted beforehand the session is
    /// never asked to play, and if the restriction appears during the call the result is false even
    /// if the session reported success.
    /// </summary>
    public bool Play() =>
        !IsAuthorizationRestricted &&
        (_session?.Play() ?? false) &&
        !IsAuthorizationRestricted;

    public async Task<bool> PlayAsync()
    {
        return !IsAuthorizationRestricted &&
            _session is not null &&
            await _session.PlayAsync() &&
            !IsAuthorizationRestricted;
    }

    /// <summary>
    /// With no session the out frame is 0 and the result is false.
    /// </summary>
    public bool TryGetPositionFrameAtTimestamp(
        long timestamp,
        long timestampFrequency,
        out long frame)
    {
        if (_session is not null)
            return _session.TryGetPositionFrameAtTimestamp(
                timestamp,
                timestampFrequency,
                out frame);

        frame = 0;
        return false;
    }

    public void Pause() => _session?.Pause();
    public void Stop() => _session?.Stop();
    public void SeekMilliseconds(long milliseconds)
    {
        if (_session is not null)
            _session.PositionMilliseconds = milliseconds;
    }
    public void SetProcessing(double speed, int semitones, int cents = 0) =>
        _session?.SetProcessing(speed, semitones, cents);
    public void SetVolume(double volume, bool muted) =>
        _session?.SetVolume(volume, muted);
    public void SetNormalization(double gain, bool enabled) =>
        _session?.SetNormalization(gain, enabled);

    /// <summary>
    /// Unlike the pass-through setters, the normalization calculations throw when no session
    /// exists.
    /// </summary>
    public double CalculatePeakNormalizationGain() =>
        _session?.CalculatePeakNormalizationGain()
        ?? throw new InvalidOperationException("Load an audio track before normalizing.");

    public double CalculateRecordingPeakNormalizationGain() =>
        _session?.CalculateRecordingPeakNormalizationGain()
        ?? throw new InvalidOperationException("Record audio before normalizing the Audio lane.");

    public double CalculateStemPeakNormalizationGain(int stemIndex) =>
        _session?.CalculateStemPeakNormalizationGain(stemIndex)
        ?? throw new InvalidOperationException("Load the selected stem before normalizing it.");

    public void SetEqualizer(bool enabled, IReadOnlyList<double> gains) =>
        _session?.SetEqualizer(enabled, gains);

    /// <summary>
    /// Returns an empty list when no session exists instead of creating one.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<float>> LoadCachedStems(
        string sourcePath,
        string stemDirectory) =>
        _session?.LoadCachedStems(sourcePath, stemDirectory) ?? [];

    public string? StemSourcePath(int stemIndex) =>
        _session?.StemSourcePath(stemIndex);

    public void SetStemMix(
        bool enabled,
        IReadOnlyList<StemMixSettings> settings) =>
        _session?.SetStemMix(enabled, settings);

    public void SetMixerState(
        double masterPan,
        StemMixSettings main,
        bool stemsEnabled,
        IReadOnlyList<StemMixSettings> stems,
        bool recordingEnabled,
        StemMixSettings recording) =>
        _session?.SetMixerState(masterPan, main, stemsEnabled, stems, recordingEnabled, recording);

    public void SetMainMix(StemMixSettings settings) =>
        _session?.SetMainMix(settings);

    public void SetRecordingMix(
        bool enabled,
        StemMixSettings settings) =>
        _session?.SetRecordingMix(enabled, settings);

    public IReadOnlyList<float> LoadRecording(
        string sourcePath,
        string synchronizedPath,
        long sourceStartFrame) =>
        _session?.LoadRecording(
            sourcePath,
            synchronizedPath,
            sourceStartFrame) ?? [];

    public void SetMasterPan(double pan) => _session?.SetMasterPan(pan);

    public long BufferedUnderrunCount =>
        _session?.BufferedUnderrunCount ?? 0;

    public bool EnforceLoop() =>
        _session?.EnforceLoop() ?? false;

    /// <summary>
    /// The validated configuration is compared ignoring trim: when only InputTrimDecibels changed,
    /// the session is not reconfigured and the trim takes effect solely through _inputTrimGain.
    /// Without a session the value is just stored and later applied by EnsureSession.
    /// </summary>
    public void ConfigureAudio(AudioDeviceConfiguration configuration)
    {
        configuration = configuration.Validate();
        if (configuration == _audioConfiguration)
            return;

        if (configuration with
            { InputTrimDecibels = _audioConfiguration.InputTrimDecibels }
            != _audioConfiguration)
            _session?.ConfigureAudio(configuration);

        _audioConfiguration = configuration;
        Volatile.Write(
            ref _inputTrimGain,
            DecibelsToGain(configuration.InputTrimDecibels));
    }

    /// <summary>
    /// Stores the validated trim in the configuration but derives the gain from the argument;
    /// DecibelsToGain clamps it to ±24 dB either way.
    /// </summary>
    public void SetInputTrim(double decibels)
    {
        _audioConfiguration =
            (_audioConfiguration with
            { InputTrimDecibels = decibels })
            .Validate();
        Volatile.Write(ref _inputTrimGain, DecibelsToGain(decibels));
    }

    /// <summary>
    /// Recording always goes through the standalone endpoint, not the session.
    /// </summary>
    public void StartCapture(
        bool monitoringEnabled,
        double monitorLevelDecibels)
    {
        StartStandaloneCapture(
            monitoringEnabled,
            monitorLevelDecibels);
    }

    public void StopCapture()
    {
        StopStandaloneCapture();
    }

    public void StartStandaloneCapture(
        bool monitoringEnabled,
        double monitorLevelDecibels)
    {
        // An injected factory bypasses this platform check.
        if (_standaloneOutputFactory is null && !(OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()))
        {
            throw new PlatformNotSupportedException(
                "Recording is available only on Windows and macOS.");
        }

        if (_standaloneOutput is not null)
            throw new InvalidOperationException(
                "A standalone recording is already active.");

        // A factory-built output receives the current configuration; otherwise the input device is
        // resolved from it.
        var output =
            _standaloneOutputFactory?.Invoke(_audioConfiguration) ??
            CreateMacStandaloneOutput();
        // The output side is fed silence so the device runs in duplex while only capture data
        // matters.
        output.Initialize(
            new InfiniteSilenceProvider());
        if (output is not IAudioCaptureEndpoint endpoint)
        {
            output.Dispose();
            throw new NotSupportedException(
                "Core Audio recording is not available in this build.");
        }

        // Handlers are attached before StartCapture so the first packets are forwarded through
        // trim and metering.
        endpoint.CaptureData += (_, packet) => ForwardCaptureData(packet);
        endpoint.CaptureStopped += (_, stopped) =>
            CaptureStopped?.Invoke(this, stopped);
        endpoint.MonitorLevelDecibels = monitorLevelDecibels;
        endpoint.MonitoringEnabled = monitoringEnabled;
        // Stored before starting so IsCapturing and a later StopStandaloneCapture see this
        // endpoint.
        _standaloneOutput = output;
        endpoint.StartCapture();
        output.Play();
    }

    /// <summary>
    /// Completes once the first forwarded packet arrives or returns at once if any capture is
    /// already running. WaitAsync throws TimeoutException after 5 seconds or
    /// OperationCanceledException on cancellation; the temporary handler is removed in every case.
    /// </summary>
    public async Task StartCaptureReadyAsync(
        bool monitoringEnabled,
        double monitorLevelDecibels,
        CancellationToken cancellationToken = default)
    {
        if (IsCapturing) return;
        var ready = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<AudioCapturePacket> onCaptureData = (_, _) => ready.TrySetResult();
        CaptureData += onCaptureData;
        try
        {
            StartCapture(monitoringEnabled, monitorLevelDecibels);
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
        }
        finally
        {
            CaptureData -= onCaptureData;
        }
    }

    /// <summary>
    /// Starts an input-meter-only capture with monitoring off and monitor level -60 dB, using the
    /// same first-packet wait as StartCaptureReadyAsync.
    /// </summary>
    public async Task StartInputMeterReadyAsync(
        CancellationToken cancellationToken = default)
    {
        if (IsCapturing) return;
        var ready = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<AudioCapturePacket> onCaptureData = (_, _) => ready.TrySetResult();
        CaptureData += onCaptureData;
        try
        {
            StartStandaloneCapture(false, -60);
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
        }
        finally
        {
            CaptureData -= onCaptureData;
        }
    }

    private IAudioOutput CreateMacStandaloneOutput()
    {
        return CreateMacCaptureOutput(_audioConfiguration);
    }

    /// <summary>
    /// Refreshes the device catalog on each call, picks the input whose Id matches the
    /// configuration, else the first input, and throws when there are none.
    /// </summary>
    private IAudioOutput CreateMacCaptureOutput(
        AudioDeviceConfiguration configuration)
    {
        var inputs = RefreshAudioDevices().Inputs;
        var device = inputs.FirstOrDefault(
            d => d.Id == configuration.InputDeviceId)
            ?? inputs.FirstOrDefault();
        if (device is null)
            throw new InvalidOperationException(
                "No Core Audio input device is available.");

        // BlackHole devices are captured out-of-process so a device failure
        // cannot close the editor.
        return device.Name.Contains(
            "BlackHole",
            StringComparison.OrdinalIgnoreCase)
            ? new Platform.Mac.IsolatedMiniAudioCapture(
                Environment.ProcessPath
                    ?? throw new InvalidOperationException(
                        "The MelbeFenoratory Pro executable path is unavailable."),
                configuration)
            : new Platform.Mac.MiniAudioOutput(
                configuration,
                requestLoopbackCapture: true);
    }

    /// <summary>
    /// Measures round-trip latency by playing a known burst signal on one output while capturing on
    /// the configured input, aligning both on the Stopwatch timeline, and correlating the capture
    /// against the reference. Failures are returned as results; cancellation propagates as an
    /// exception.
    /// </summary>
    public async Task<AudioLatencyCalibrationResult> DetectLatencyAsync(
        AudioDeviceConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        if (!(OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()))
        {
            return AudioLatencyCalibrationResult.Failure(
                "Automatic latency detection is available only on Windows and macOS.");
        }

        configuration = configuration.Validate();
        // Calibration refuses to share the device with an active standalone recording.
        if (_standaloneOutput is not null)
            return AudioLatencyCalibrationResult.Failure(
                "Stop recording before detecting latency.");

        // The session is paused for the measurement and resumed in finally only if it was playing.
        var wasPlaying = State == AudioOutputState.Playing;
        Pause();
        var signal = CalibrationSignal.Create(configuration.SampleRate, (int)configuration.ChannelMode);
        IAudioOutput playback = new Platform.Mac.MiniAudioOutput(configuration, false);
        IAudioOutput captureOutput = CreateMacCaptureOutput(configuration);
        if (captureOutput is not IAudioCaptureEndpoint capture)
        {
            captureOutput.Dispose();
            playback.Dispose();
            return AudioLatencyCalibrationResult.Failure(
                "Selected input does not support latency detection.");
        }

        var samples = new List<float>();
        var gate = new object();
        var ready = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var collecting = false;
        long firstCaptureStartTimestamp = 0;
        // Any packet, even before collection starts, completes ready so the capture stream is
        // known to be running.
        capture.CaptureData += (_, packet) =>
        {
            ready.TrySetResult();
            lock (gate)
            {
                if (!collecting) return;
                // Zero marks "not yet seen". With a device timestamp it is rescaled to Stopwatch
                // ticks; otherwise it is estimated as now minus the packet duration, e.g. 480
                // frames at 48 kHz puts the start 10 ms back.
                if (firstCaptureStartTimestamp == 0)
                {
                    firstCaptureStartTimestamp = packet.HasStartTimestamp
                        ? (long)Math.Round(
                            packet.StartTimestamp *
                            (double)System.Diagnostics.Stopwatch.Frequency /
                            packet.TimestampFrequency)
                        : System.Diagnostics.Stopwatch.GetTimestamp() -
                            (long)Math.Round(
                                packet.Frames / (double)packet.SampleRate *
                                System.Diagnostics.Stopwatch.Frequency);
                }
                // Reduces each frame to one value by keeping the sample of largest magnitude with
                // its sign, e.g. (0.2, -0.5) gives -0.5. A trailing partial frame is skipped.
                var stride = (int)configuration.ChannelMode;
                for (var frame = 0; frame + stride <= packet.Samples.Length; frame += stride)
                {
                    var value = packet.Samples[frame];
                    for (var channel = 1; channel < stride; channel++)
                    {
                        var candidate = packet.Samples[frame + channel];
                        if (Math.Abs(candidate) > Math.Abs(value)) value = candidate;
                    }
                    samples.Add(value);
                }
            }
        };
        try
        {
            captureOutput.Initialize(
                new InfiniteSilenceProvider(configuration.SampleRate, (int)configuration.ChannelMode));
            playback.Initialize(signal.Provider);
            capture.StartCapture();
            captureOutput.Play();
            // Warm-up: waits up to 5 s for the first capture packet; a TimeoutException lands in
            // the catch below.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            // Clears warm-up data under the lock so collection and the timestamp start fresh just
            // before playback begins.
            lock (gate)
            {
                samples.Clear();
                firstCaptureStartTimestamp = 0;
                collecting = true;
            }
            playback.Play();
            // Waits the signal length plus 1.2 s, 2.7 s in total, so late echoes up to the 1000 ms
            // search limit are still captured.
            await Task.Delay(signal.Duration + TimeSpan.FromMilliseconds(1200), cancellationToken);
            float[] captured;
            long captureStart;
            lock (gate)
            {
                collecting = false;
                captured = samples.ToArray();
                captureStart = firstCaptureStartTimestamp;
            }
            // Set by the provider's first Read; zero means playback never pulled audio.
            var playbackStart = signal.Provider.FirstReadTimestamp;
            if (captureStart == 0 || playbackStart == 0)
            {
                return AudioLatencyCalibrationResult.Failure(
                    "Calibration streams did not establish a shared timeline.");
            }
            // Converts the tick gap between capture start and playback start into milliseconds,
            // e.g. a gap of Stopwatch.Frequency / 100 ticks gives 10 ms, which the correlation
            // uses to place captured samples on the reference timeline.
            var timelineOffset =
                (captureStart - playbackStart) * 1000.0 /
                System.Diagnostics.Stopwatch.Frequency;
            // The correlated latency is then adjusted with the output period derived from the
            // configuration.
            return AudioLatencyCompensation.IncludeOutputPeriod(
                AudioLatencyCorrelation.Measure(
                    signal.MonoReference,
                    captured,
                    configuration.SampleRate,
                    maximumLatencyMilliseconds: 1000,
                    captureStartFromReferenceMilliseconds: timelineOffset),
                configuration);
        }
        catch (TimeoutException)
        {
            return AudioLatencyCalibrationResult.Failure(
                "No input signal arrived. Check input device and microphone permission.");
        }
        finally
        {
            // Stops collection first so late callbacks add nothing while devices are torn down.
            lock (gate) { collecting = false; }
            capture.StopCapture();
            captureOutput.Stop();
            if (!ReferenceEquals(playback, captureOutput)) playback.Stop();
            captureOutput.Dispose();
            if (!ReferenceEquals(playback, captureOutput)) playback.Dispose();
            // Resumes through Play, so the authorization checks apply again.
            if (wasPlaying) Play();
        }
    }

    /// <summary>
    /// The field is cleared before stopping so IsCapturing turns false at once; with no active
    /// capture the calls below do nothing.
    /// </summary>
    public void StopStandaloneCapture()
    {
        var output = _standaloneOutput;
        _standaloneOutput = null;
        if (output is IAudioCaptureEndpoint endpoint)
            endpoint.StopCapture();
        output?.Stop();
        output?.Dispose();
    }

    /// <summary>
    /// Returns the empty snapshot on other operating systems; otherwise a new catalog is created
    /// and refreshed on each call.
    /// </summary>
    public AudioDeviceCatalogSnapshot RefreshAudioDevices()
    {
        if (!(OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()))
            return AudioDeviceCatalogSnapshot.Empty;

        return new Platform.Mac.MacAudioDeviceCatalog().Refresh();
    }

    /// <summary>
    /// ASIO is not offered here: details are always null and the control-panel call only returns an
    /// explanatory message.
    /// </summary>
    public AsioDriverDescriptor? GetAsioDriverDetails(string driverName)
    {
        return null;
    }

    public string ShowAsioControlPanel(string driverName)
    {
        return "ASIO is available only on Windows.";
    }

    public bool SetLoopStart()
    {
        // A positive length implies a loaded session, which the null-forgiving access below relies
        // on.
        if (LengthMilliseconds <= 0)
            return false;

        var start = Math.Clamp(
            PositionMilliseconds,
            0,
            LengthMilliseconds);
        var end = _session!.LoopEndMilliseconds;
        // When the existing end would not follow the new start, the end moves one second past it,
        // capped at the length, e.g. length 60000 and position 59500 give end 60000.
        if (end <= start)
            end = Math.Min(
                LengthMilliseconds,
                start + 1000);

        if (!PlaybackTimeline.IsValidLoop(
            start,
            end,
            LengthMilliseconds))
            return false;

        // Keeps the current enabled flag and only moves the bounds.
        _session.SetLoop(
            _session.LoopEnabled,
            start,
            end);
        return true;
    }

    public bool SetLoopEnd()
    {
        // With no session position and length are both 0, so the clamp is harmless before the null
        // check.
        var end = Math.Clamp(
            PositionMilliseconds,
            0,
            LengthMilliseconds);
        if (_session is null ||
            !PlaybackTimeline.IsValidLoop(
            _session.LoopStartMilliseconds,
            end,
            LengthMilliseconds))
            return false;

        _session.LoopEndMilliseconds = end;
        return true;
    }

    public bool SetLoopEnabled(bool enabled)
    {
        // Without a session, disabling reports success and enabling reports failure.
        if (_session is null)
            return !enabled;
        // Only enabling validates the stored bounds; disabling always succeeds.
        if (enabled && !PlaybackTimeline.IsValidLoop(
            _session.LoopStartMilliseconds,
            _session.LoopEndMilliseconds,
            LengthMilliseconds))
            return false;

        _session.LoopEnabled = enabled;
        return true;
    }

    public void ClearLoop() => _session?.SetLoop(false, 0, 0);

    public bool SetLoop(
        long startMilliseconds,
        long endMilliseconds,
        bool enabled)
    {
        // Bounds are validated against the current track length before being applied with the
        // given enabled flag.
        if (_session is null || !PlaybackTimeline.IsValidLoop(
            startMilliseconds,
            endMilliseconds,
            LengthMilliseconds))
            return false;

        _session.SetLoop(
            enabled,
            startMilliseconds,
            endMilliseconds);
        return true;
    }

    /// <summary>
    /// Cancels the shared token first so awaiting work observes disposal, then releases
    /// authorization, standalone capture and session in that order.
    /// </summary>
    public void Dispose()
    {
        _disposal.Cancel();
        _authorization?.Dispose();
        StopStandaloneCapture();
        _session?.Dispose();
    }

    /// <summary>
    /// Lazily builds the session: configures audio, binds authorization, and wires capture
    /// forwarding. Fields are assigned only after every step succeeds; on failure the candidate and
    /// any binding are disposed and the exception rethrown, leaving no session.
    /// </summary>
    private PlaybackSession EnsureSession()
    {
        if (_session is not null)
            return _session;

        var candidate = _sessionFactory();
        DesktopPlaybackAuthorization? candidateAuthorization = null;
        try
        {
            candidate.ConfigureAudio(_audioConfiguration);
            candidateAuthorization =
                _authorizationState?.BindPlayback(candidate);
            candidate.CaptureData += (_, packet) =>
                ForwardCaptureData(packet);
            candidate.CaptureStopped += (_, stopped) =>
                CaptureStopped?.Invoke(this, stopped);
            _authorization = candidateAuthorization;
            _session = candidate;
            return candidate;
        }
        catch
        {
            candidateAuthorization?.Dispose();
            candidate.Dispose();
            throw;
        }
    }

    /// <summary>
    /// On macOS or Linux builds a session from the normalizing importer and a miniaudio output
    /// factory with loopback capture requested; elsewhere it throws.
    /// </summary>
    private static PlaybackSession CreateDefaultSession() =>
        OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()
            ? new PlaybackSession(
                new NormalizedAudioImporter(),
                new Platform.Mac.MiniAudioOutputFactory(
                    requestLoopbackCapture: true))
            : throw new PlatformNotSupportedException(
                "Audio output is available only on Windows and macOS.");

    /// <summary>
    /// Shared path for session and standalone capture packets: applies trim, publishes peaks, then
    /// raises CaptureData with the possibly scaled packet.
    /// </summary>
    private void ForwardCaptureData(
        AudioCapturePacket packet)
    {
        var gain = Volatile.Read(ref _inputTrimGain);
        // Gains within 1e-6 of unity skip scaling and reuse the original packet.
        if (Math.Abs(gain - 1) > .000001)
        {
            // Scales a copy, leaving the source packet's samples unchanged, and clamps to [-1, 1],
            // e.g. gain 2 turns 0.7 into 1.
            var samples = packet.Samples.ToArray();
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = Math.Clamp(
                    (float)(samples[i] * gain), -1f, 1f);
            }
            packet = new AudioCapturePacket(
                samples,
                packet.SampleRate,
                packet.Channels,
                packet.StartTimestamp,
                packet.TimestampFrequency);
        }

        var peakLeft = 0f;
        var peakRight = 0f;
        // Channel count of at least 1 keeps the stride positive for packets reporting 0 channels.
        var channels = Math.Max(1, packet.Channels);
        for (var i = 0; i < packet.Samples.Length; i++)
        {
            peakLeft = Math.Max(
                peakLeft,
                Math.Abs(packet.Samples[i]));
            // In stereo the second sample of each frame feeds the right peak; in mono the right
            // peak mirrors the left. With more than two channels only the first two are examined.
            peakRight = channels > 1 && i + 1 < packet.Samples.Length
                ? Math.Max(
                    peakRight,
                    Math.Abs(packet.Samples[i + 1]))
                : Math.Max(
                    peakRight,
                    Math.Abs(packet.Samples[i]));
            // Together with the loop increment this advances one whole frame, e.g. by 2 in stereo.
            i += channels - 1;
        }
        Volatile.Write(ref _inputPeakLeft, peakLeft);
        Volatile.Write(ref _inputPeakRight, peakRight);
        CaptureData?.Invoke(this, packet);
    }

    /// <summary>
    /// Clamps to ±24 dB before converting, e.g. 6 dB gives about 1.995 and 30 dB is treated as 24,
    /// about 15.85.
    /// </summary>
    private static double DecibelsToGain(double decibels) =>
        Math.Pow(10, Math.Clamp(decibels, -24, 24) / 20);

    private sealed record CalibrationSignal(
        ArraySampleProvider Provider,
        float[] MonoReference,
        TimeSpan Duration)
    {
        /// <summary>
        /// Builds a 1.5 s signal of five 9 ms bursts of an 1800 Hz sine at 0.45 peak, each shaped
        /// by a raised-cosine envelope. At 48 kHz the buffer is 72000 samples, a burst is 432
        /// samples, and the 237 ms onset lands at sample 11376.
        /// </summary>
        public static CalibrationSignal Create(int sampleRate, int channels)
        {
            var duration = TimeSpan.FromSeconds(1.5);
            var mono = new float[(int)(sampleRate * duration.TotalSeconds)];
            foreach (var onsetMilliseconds in new[] { 100, 237, 511, 889, 1217 })
            {
                var onset = onsetMilliseconds * sampleRate / 1000;
                var length = 9 * sampleRate / 1000;
                for (var offset = 0; offset < length && onset + offset < mono.Length; offset++)
                {
                    var envelope = .5 - .5 * Math.Cos(2 * Math.PI * offset / Math.Max(1, length - 1));
                    mono[onset + offset] = (float)(.45 * envelope *
                        Math.Sin(2 * Math.PI * 1_800 * offset / sampleRate));
                }
            }
            // Each mono sample is copied to every channel of the interleaved playback buffer,
            // while the mono copy is kept as the correlation reference.
            var interleaved = new float[mono.Length * channels];
            for (var frame = 0; frame < mono.Length; frame++)
                for (var channel = 0; channel < channels; channel++)
                    interleaved[frame * channels + channel] = mono[frame];
            return new CalibrationSignal(
                new ArraySampleProvider(interleaved, sampleRate, channels),
                mono,
                duration);
        }
    }

    /// <summary>
    /// Plays a fixed buffer once and then silence, recording the Stopwatch time of its first Read
    /// as the playback start for calibration.
    /// </summary>
    private sealed class ArraySampleProvider : ISampleProvider
    {
        private readonly float[] _samples;
        private int _position;
        private long _firstReadTimestamp;

        public ArraySampleProvider(float[] samples, int sampleRate, int channels)
        {
            _samples = samples;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }

        public long FirstReadTimestamp => Interlocked.Read(ref _firstReadTimestamp);
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            // Only the first Read stores a timestamp because the exchange happens only while the
            // field is still zero.
            Interlocked.CompareExchange(
                ref _firstReadTimestamp,
                System.Diagnostics.Stopwatch.GetTimestamp(),
                0);
            var copied = Math.Min(count, _samples.Length - _position);
            if (copied > 0) Array.Copy(_samples, _position, buffer, offset, copied);
            // After the buffer runs out the rest of the request is zero-filled and count is still
            // returned, so the stream never ends, e.g. 100 remaining samples for a 480-sample
            // request copy 100 and clear 380.
            if (copied < count) Array.Clear(buffer, offset + copied, count - copied);
            _position += copied;
            return count;
        }
    }

    /// <summary>
    /// Endless silent source used to keep capture-capable outputs running; defaults to 48 kHz
    /// stereo.
    /// </summary>
    private sealed class InfiniteSilenceProvider : ISampleProvider
    {
        public InfiniteSilenceProvider(
            int sampleRate = 48_000,
            int channels = 2)
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(
                sampleRate,
                channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }
    }
}

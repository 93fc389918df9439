/*
 * Drives Windows audio output and capture through WASAPI. Initialize builds a render graph that
 * mixes the caller's source with a buffered monitor path and opens a player on it. Play, Pause,
 * Stop and the status properties share _outputGate and one PlaybackEndpoint, so a player failure
 * seen on any path leads Play to rebuild the player on the same pinned device. StartCapture opens
 * a microphone or render-loopback stream whose packets are decoded to float and remapped to the
 * configured channel count, then raised through CaptureData and, when monitoring is on, fed into
 * the monitor buffer. Initialize must come before Play, and Dispose tears down capture before
 * output.
 */
using MelbeFen.Audio.SoundTouch;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MelbeFen.Platform.Windows;

public sealed class WasapiAudioOutput(AudioDeviceConfiguration configuration) : IAudioOutput, IAudioCaptureEndpoint, IAudioOutputStatus
{
    /// <summary>
    /// Taken once from a default exception instance, so PlaybackError reports the same text
    /// whatever the underlying failure was.
    /// </summary>
    private static readonly string UnavailableMessage = new AudioOutputUnavailableException().Message;

    private readonly object _outputGate = new();
    /// <summary>
    /// Validate runs once here, and every later read of the settings goes through this field.
    /// </summary>
    private readonly AudioDeviceConfiguration _configuration = configuration.Validate();
    private readonly Func<ISampleProvider, IWavePlayer>? _playerFactory;
    /// <summary>
    /// The current player and its failure state; it is replaced, not reused, after a failure.
    /// </summary>
    private PlaybackEndpoint? _endpoint;
    private ISampleProvider? _renderSource;
    /// <summary>
    /// Set after the first successful player Init; later players must open this same device and may
    /// not fall back to the default.
    /// </summary>
    private string? _pinnedRenderDeviceId;
    /// <summary>
    /// Holds a failure from a rebuild attempt after the endpoint has been dropped, so OutputFailed
    /// stays true with no endpoint present.
    /// </summary>
    private Exception? _retryFailure;
    private bool _disposed;
    private WasapiCapture? _capture;
    private MMDeviceEnumerator? _deviceEnumerator;
    private MMDevice? _renderDevice;
    private MMDevice? _captureDevice;
    private BufferedWaveProvider? _monitorBuffer;
    private VolumeSampleProvider? _monitorVolume;
    /// <summary>
    /// Kept apart from _monitorVolume so a level set before Initialize is applied when the monitor
    /// path is built.
    /// </summary>
    private double _monitorLevelDecibels = configuration.MonitorLevelDecibels;

    public WasapiAudioOutput(int latencyMilliseconds) : this(new AudioDeviceConfiguration(
        BufferMilliseconds: latencyMilliseconds))
    {
    }

    internal WasapiAudioOutput(
        AudioDeviceConfiguration configuration,
        Func<ISampleProvider, IWavePlayer> playerFactory) : this(configuration) => _playerFactory = playerFactory;

    public event EventHandler<AudioCapturePacket>? CaptureData;
    public event EventHandler<AudioCaptureStoppedEventArgs>? CaptureStopped;
    public bool IsCapturing => _capture?.CaptureState == CaptureState.Capturing;
    public int EffectiveBufferMilliseconds => _configuration.BufferMilliseconds;
    public bool MonitoringEnabled { get; set; }

    public double MonitorLevelDecibels
    {
        get => _monitorLevelDecibels;
        set
        {
            _monitorLevelDecibels = value;
            // Without a monitor path the value is only stored; otherwise it takes effect at once,
            // e.g. -6 dB gives a gain of about 0.501.
            if (_monitorVolume is not null) _monitorVolume.Volume = DecibelsToGain(value);
        }
    }

    public string? PlaybackError
    {
        get
        {
            lock (_outputGate)
            {
                // Runs first so a player that stopped on its own is reported as failed by this
                // read.
                ObserveStoppedOutput();
                return OutputFailed ? UnavailableMessage : null;
            }
        }
    }

    /// <summary>
    /// Failure is written from the player's PlaybackStopped callback thread, hence the volatile
    /// read.
    /// </summary>
    private bool OutputFailed => _retryFailure is not null ||
                                 (_endpoint is not null && Volatile.Read(ref _endpoint.Failure) is not null);

    /// <summary>
    /// A player that reports Stopped while play is still requested has stopped without being asked
    /// to, and is marked failed. CompareExchange keeps whichever failure was recorded first.
    /// </summary>
    private void ObserveStoppedOutput()
    {
        var endpoint = _endpoint;
        if (endpoint is { PlayRequested: true } &&
            Volatile.Read(ref endpoint.Failure) is null &&
            endpoint.Player.PlaybackState == PlaybackState.Stopped)
        {
            Interlocked.CompareExchange(ref endpoint.Failure,
                new AudioOutputUnavailableException(), null);
        }
    }

    public AudioOutputState State
    {
        get
        {
            lock (_outputGate)
            {
                ObserveStoppedOutput();
                // A failed output reads as Stopped even if the player still reports another state;
                // with no endpoint the switch also yields Stopped.
                return OutputFailed ? AudioOutputState.Stopped : _endpoint?.Player.PlaybackState switch
                {
                    PlaybackState.Playing => AudioOutputState.Playing,
                    PlaybackState.Paused => AudioOutputState.Paused,
                    _ => AudioOutputState.Stopped
                };
            }
        }
    }

    public void Initialize(ISampleProvider source)
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (_outputGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Drops any previous player, device, enumerator and device pin, so a new Initialize
            // may pick its device afresh.
            DisposeOutput();
            var format = WaveFormat.CreateIeeeFloatWaveFormat(_configuration.SampleRate, (int)_configuration.ChannelMode);
            // Holds captured audio for monitoring in the configured rate and channel count; its
            // span is at least 500 ms, e.g. 100 ms buffering gives max(500, 400) = 500 ms and 200
            // ms gives 800 ms. Overflow drops audio instead of throwing, and ReadFully pads with
            // silence.
            _monitorBuffer = new BufferedWaveProvider(format)
            {
                BufferDuration = TimeSpan.FromMilliseconds(Math.Max(500, _configuration.BufferMilliseconds * 4)),
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };
            ISampleProvider monitor = _monitorBuffer.ToSampleProvider();
            // The mixer takes inputs of one format, so the monitor path is widened from mono and
            // resampled to the source's rate.
            if (monitor.WaveFormat.Channels == 1) monitor = new MonoToStereoSampleProvider(monitor);
            if (monitor.WaveFormat.SampleRate != source.WaveFormat.SampleRate)
                monitor = new WdlResamplingSampleProvider(monitor, source.WaveFormat.SampleRate);
            _monitorVolume = new VolumeSampleProvider(monitor) { Volume = DecibelsToGain(_monitorLevelDecibels) };
            var persistentSource = new PersistentSampleProvider(source);
            // ReadFully keeps the mixer returning full buffers, so the player is never handed a
            // short read.
            var mix = new MixingSampleProvider([persistentSource, _monitorVolume]) { ReadFully = true };
            _renderSource = mix;
            _endpoint = new PlaybackEndpoint(CreatePlayer(mix));
        }
    }

    public void Initialize(IWaveProvider source) => Initialize(source.ToSampleProvider());

    /// <summary>
    /// Does nothing before Initialize; after a failure it disposes the old player and builds a new
    /// one on the pinned device.
    /// </summary>
    public void Play()
    {
        lock (_outputGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_renderSource is null) return;
            ObserveStoppedOutput();
            if (OutputFailed)
            {
                // Keeps the endpoint's failure if rebuilding throws before _retryFailure is
                // cleared below.
                _retryFailure ??= _endpoint?.Failure;
                DisposeEndpoint();
            }
            try
            {
                _endpoint ??= new PlaybackEndpoint(CreatePlayer(_renderSource));
                _retryFailure = null;
                _endpoint.PlayRequested = true;
                _endpoint.Player.Play();
                // Play can record a failure synchronously through PlaybackStopped; that is
                // surfaced here as an exception.
                var failure = Volatile.Read(ref _endpoint.Failure);
                if (failure is not null) throw new AudioOutputUnavailableException(failure);
            }
            catch (Exception exception) when (exception is COMException or InvalidOperationException or IOException)
            {
                // Recorded so status stays failed and the next Play tries a fresh player.
                _retryFailure = exception;
                DisposeEndpoint();
                throw new AudioOutputUnavailableException(exception);
            }
        }
    }

    public void Pause() => ControlOutput(static player => player.Pause());
    public void Stop() => ControlOutput(static player => player.Stop());

    /// <summary>
    /// PlayRequested is cleared before the command so the resulting Stopped state is not taken as a
    /// failure. A failed output ignores the command, and a command that throws marks the endpoint
    /// failed.
    /// </summary>
    private void ControlOutput(Action<IWavePlayer> control)
    {
        lock (_outputGate)
        {
            var endpoint = _endpoint; if (endpoint is null) return;
            ObserveStoppedOutput();
            endpoint.PlayRequested = false;
            if (OutputFailed) return;
            try { control(endpoint.Player); }
            catch (Exception exception) when (exception is COMException or InvalidOperationException)
            {
                Interlocked.CompareExchange(ref endpoint.Failure, exception, null);
            }
        }
    }

    /// <summary>
    /// A supplied factory bypasses device lookup. Otherwise fallback to the default device is
    /// allowed only before a device is pinned, and the pin is set only after Init succeeds.
    /// </summary>
    private IWavePlayer CreatePlayer(ISampleProvider source)
    {
        if (_playerFactory is not null) return _playerFactory(source);
        _deviceEnumerator ??= new MMDeviceEnumerator();
        _renderDevice = ResolveDevice(
            _deviceEnumerator,
            DataFlow.Render,
            _pinnedRenderDeviceId ?? _configuration.OutputDeviceId,
            allowFallback: _pinnedRenderDeviceId is null);
        var player = new WasapiOut(
            _renderDevice,
            AudioClientShareMode.Shared,
            useEventSync: false,
            latency: _configuration.BufferMilliseconds);
        try
        {
            player.Init(source);
            _pinnedRenderDeviceId = _renderDevice.ID;
            return player;
        }
        catch
        {
            player.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Loopback opens a render device and forces monitoring off; other kinds open a capture device.
    /// Both use float samples at the configured rate with the device mix format's channel count, at
    /// least one.
    /// </summary>
    public void StartCapture()
    {
        if (_capture is not null) throw new InvalidOperationException("Audio capture is already active.");
        _deviceEnumerator ??= new MMDeviceEnumerator();
        if (_configuration.SourceKind == AudioSourceKind.RenderLoopback)
        {
            _captureDevice = ResolveDevice(_deviceEnumerator, DataFlow.Render, _configuration.InputDeviceId ?? _configuration.OutputDeviceId);
            var format = WaveFormat.CreateIeeeFloatWaveFormat(_configuration.SampleRate, Math.Max(1, _captureDevice.AudioClient.MixFormat.Channels));
            _capture = new WasapiLoopbackCapture(_captureDevice) { WaveFormat = format };
            MonitoringEnabled = false;
        }
        else
        {
            _captureDevice = ResolveDevice(_deviceEnumerator, DataFlow.Capture, _configuration.InputDeviceId);
            var format = WaveFormat.CreateIeeeFloatWaveFormat(_configuration.SampleRate, Math.Max(1, _captureDevice.AudioClient.MixFormat.Channels));
            _capture = new WasapiCapture(_captureDevice, true, _configuration.BufferMilliseconds)
            {
                ShareMode = AudioClientShareMode.Shared,
                WaveFormat = format
            };
        }
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
        // A failed start releases the capture object and device so StartCapture can be called
        // again.
        try { _capture.StartRecording(); }
        catch { DisposeCapture(); throw; }
    }

    /// <summary>
    /// Cleanup and the CaptureStopped event follow through OnRecordingStopped.
    /// </summary>
    public void StopCapture() => _capture?.StopRecording();

    /// <summary>
    /// Capture is torn down outside the output lock; output teardown and the disposed flag are set
    /// under it.
    /// </summary>
    public void Dispose()
    {
        DisposeCapture();
        lock (_outputGate)
        {
            _disposed = true;
            DisposeOutput();
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs args)
    {
        // Stamp before DSP/UI processing so export timestamps reflect capture timing, not this packet's analysis duration.
        long captureTimestamp = Stopwatch.GetTimestamp();
        // The capture can be cleared by a stop on another thread, and empty packets are skipped.
        var format = _capture?.WaveFormat; if (format is null || args.BytesRecorded <= 0) return;
        var samples = DecodeSamples(args.Buffer, args.BytesRecorded, format);
        int sourceChannels = Math.Max(1, format.Channels);
        samples = SelectInputChannels(samples, sourceChannels);
        int frames = samples.Length / Math.Max(1, (int)_configuration.ChannelMode);
        // Backdates the stamp by the packet's length, e.g. 480 frames at 48,000 Hz with a
        // 10,000,000 Hz timer subtracts 100,000 ticks.
        long captureTicks = captureTimestamp - (long)Math.Round(frames / (double)format.SampleRate * Stopwatch.Frequency);
        CaptureData?.Invoke(this, new AudioCapturePacket(
            samples, format.SampleRate, (int)_configuration.ChannelMode,
            captureTicks, Stopwatch.Frequency));
        // Loopback audio is already playing through the render device and is never buffered for
        // monitoring.
        if (MonitoringEnabled && _configuration.SourceKind != AudioSourceKind.RenderLoopback)
        {
            // The float samples are reinterpreted as raw bytes and copied, matching the monitor
            // buffer's float format.
            var bytes = MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
            _monitorBuffer?.AddSamples(bytes, 0, bytes.Length);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs args)
    {
        // The exception is read before disposal; it is null on a normal stop.
        var failure = args.Exception; DisposeCapture();
        CaptureStopped?.Invoke(this, new AudioCaptureStoppedEventArgs(failure));
    }

    private void DisposeCapture()
    {
        // The field is cleared first, so repeat calls return at once and handlers are removed
        // before the capture object is disposed.
        var capture = _capture; _capture = null; if (capture is null) return;
        capture.DataAvailable -= OnDataAvailable; capture.RecordingStopped -= OnRecordingStopped; capture.Dispose();
        _captureDevice?.Dispose(); _captureDevice = null;
        // Stale captured audio is dropped so it is not played when monitoring resumes.
        _monitorBuffer?.ClearBuffer();
    }

    private void DisposeOutput()
    {
        DisposeEndpoint();
        _renderSource = null;
        _pinnedRenderDeviceId = null;
        _retryFailure = null;
        _deviceEnumerator?.Dispose(); _deviceEnumerator = null;
        _monitorBuffer = null; _monitorVolume = null;
    }

    private void DisposeEndpoint()
    {
        // Detach comes before Stop, so the old player's stop notification cannot reach the
        // discarded endpoint.
        var endpoint = _endpoint;
        _endpoint = null;
        if (endpoint is not null)
        {
            endpoint.Detach();
            // Device teardown can legitimately want to stop while another thread is still
            // unwinding prior loss; the old endpoint must be disposed either way.
            try { endpoint.Player.Stop(); }
            catch (COMException) { }
            catch (InvalidOperationException) { }
            try { endpoint.Player.Dispose(); }
            catch (COMException) { }
            catch (InvalidOperationException) { }
        }
        _renderDevice?.Dispose(); _renderDevice = null;
    }

    /// <summary>
    /// An ID that is missing, inactive or unreadable falls back to the default multimedia endpoint
    /// for the flow, unless fallback is off, in which case it throws.
    /// </summary>
    private static MMDevice ResolveDevice(
        MMDeviceEnumerator devices,
        DataFlow flow,
        string? id,
        bool allowFallback = true)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            try
            {
                var device = devices.GetDevice(id);
                if (device.State == DeviceState.Active) return device;
                device.Dispose();
            }
            catch (COMException)
            {
                // An exact ID survived enumeration but rejected activation (removed/invalidated).
            }
            catch (ArgumentException) { }
        }
        // A pinned destination must not be transparently replaced after disconnect/revocation.
        if (!allowFallback) throw new AudioOutputUnavailableException();
        return devices.GetDefaultAudioEndpoint(flow, Role.Multimedia);
    }

    /// <summary>
    /// Clamped to -60..0 dB, so -80 dB gives 0.001 and positive values give unity gain.
    /// </summary>
    private static float DecibelsToGain(double decibels) => (float)Math.Pow(10.0, Math.Clamp(decibels, -60, 0) / 20.0);

    /// <summary>
    /// Chooses a run of adjacent source channels starting at WindowsInputChannel, repeating the
    /// last channel when the run passes the end, e.g. 4 source channels, 2 outputs and start 3 take
    /// channel 3 twice, while start 2 takes channels 2 and 3.
    /// </summary>
    private float[] SelectInputChannels(float[] samples, int sourceChannels)
    {
        int outputChannels = (int)_configuration.ChannelMode;
        if (sourceChannels == outputChannels && _configuration.WindowsInputChannel == 0) return samples;
        int frames = samples.Length / sourceChannels;
        var result = new float[frames * outputChannels];
        int first = Math.Clamp(_configuration.WindowsInputChannel, 0, sourceChannels - 1);
        for (int frame = 0; frame < frames; ++frame)
            for (int channel = 0; channel < outputChannels; ++channel)
                result[frame * outputChannels + channel] = samples[frame * sourceChannels + Math.Min(sourceChannels - 1, first + channel)];
        return result;
    }
    /// <summary>
    /// Float and 16, 24 or 32-bit integer samples are scaled to about -1..1; other widths decode as
    /// 0, and a partial trailing sample is ignored.
    /// </summary>
    private static float[] DecodeSamples(byte[] buffer, int bytesRecorded, WaveFormat format)
    {
        int bytesPerSample = Math.Max(1, format.BitsPerSample / 8); int count = bytesRecorded / bytesPerSample;
        var result = new float[count];
        for (int index = 0; index < count; ++index)
        {
            int offset = index * bytesPerSample;
            result[index] = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32 ? BitConverter.ToSingle(buffer, offset)
                : format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 64 ? (float)BitConverter.ToDouble(buffer, offset)
                : format.BitsPerSample == 16 ? BitConverter.ToInt16(buffer, offset) / 32768f
                : format.BitsPerSample == 24 ? ReadInt24(buffer, offset) / 8_388_608f
                : format.BitsPerSample == 32 ? BitConverter.ToInt32(buffer, offset) / 2_147_483_648f : 0;
        }
        return result;
    }
    /// <summary>
    /// Little-endian; bit 23 marks a negative value, which is sign-extended, e.g. bytes 00 00 80
    /// give -8,388,608, i.e. -1.0 after scaling.
    /// </summary>
    private static int ReadInt24(byte[] bytes, int offset)
    {
        int value = bytes[offset] | bytes[offset + 1] << 8 | bytes[offset + 2] << 16;
        return (value & 0x00800000) == 0 ? value : value | unchecked((int)0xFF000000);
    }

    // Boundary attached to one player instance; late notifications from disposed output can never
    // invalidate a retry created by the user after recovery or device revocation.
    private sealed class PlaybackEndpoint
    {
        /// <summary>
        /// Each endpoint owns exactly one player and is dropped along with it.
        /// </summary>
        internal readonly IWavePlayer Player;
        /// <summary>
        /// Written by PlaybackStopped or control errors and read under the lock; only the first
        /// failure is kept.
        /// </summary>
        internal Exception? Failure;
        /// <summary>
        /// True between Play and Pause or Stop; lets ObserveStoppedOutput tell an unrequested stop
        /// from a requested one.
        /// </summary>
        internal bool PlayRequested;
        internal PlaybackEndpoint(IWavePlayer player)
        {
            Player = player;
            Player.PlaybackStopped += OnStopped;
        }
        private void OnStopped(object? sender, StoppedEventArgs args)
        {
            var failure = args.Exception;
            // A clean stop carries no exception and leaves Failure untouched.
            if (failure is not null) Interlocked.CompareExchange(ref Failure, failure, null);
        }
        internal void Detach() => Player.PlaybackStopped -= OnStopped;
    }

    // The mixer drops an input that returns fewer samples than requested; padding the short read with
    // silence keeps the source attached so playback continues once it produces audio again.
    private sealed class PersistentSampleProvider(ISampleProvider source) : ISampleProvider
    {
        private readonly ISampleProvider _source = source;
        public WaveFormat WaveFormat => _source.WaveFormat;
        /// <summary>
        /// Always reports the full count, so the mixer sees the source as never ending.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            if (read < count) Array.Clear(buffer, offset + read, count - read);
            return count;
        }
    }
}

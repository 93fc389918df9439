// Stand-in for the miniaudio/Core Audio output and capture device (there is no sound card here).
// A clock thread pulls the source in real time and renders it to the virtual device; the capture side
// records the virtual input (the output, VirtualAudioDevice.LatencyMilliseconds later and quieter) with
// Stopwatch timestamps. Like a device, the output reads one buffer period ahead of what sounds (on average, in
// 10 ms blocks): Play fills that buffer at once, then a block is read as each one finishes sounding.
// MELBEFEN_VIRTUAL_DEVICE_WAV names a WAV file that receives what is rendered.
using System.Diagnostics;
using MelbeFen.Audio.SoundTouch;
using NAudio.Wave;

namespace MelbeFen.Platform.Mac;

public sealed class MiniAudioOutput : IAudioOutput, IAudioCaptureEndpoint
{
    private const int BlocksPerSecond = 100;

    private readonly AudioDeviceConfiguration _configuration;
    private readonly bool _captureRequested;
    private readonly VirtualAudioDevice _device = VirtualAudioDevice.Open();
    private static int _wavClaimed;
    private readonly object _readGate = new();
    private readonly object _wavGate = new();
    private readonly Queue<float> _monitor = new();
    private ISampleProvider? _source;
    private WaveFileWriter? _wav;
    private bool _wavUnavailable;
    private int _renderGeneration;
    private int _captureGeneration;
    private volatile AudioOutputState _state = AudioOutputState.Stopped;
    private volatile bool _capturing;
    private bool _disposed;

    public MiniAudioOutput(AudioDeviceConfiguration configuration, bool requestLoopbackCapture)
    {
        _configuration = configuration.Validate();
        _captureRequested = requestLoopbackCapture;
        MonitorLevelDecibels = _configuration.MonitorLevelDecibels;
    }

    public event EventHandler<AudioCapturePacket>? CaptureData;
    public event EventHandler<AudioCaptureStoppedEventArgs>? CaptureStopped;
    public AudioOutputState State => _state;
    public bool IsCapturing => _capturing;
    public bool MonitoringEnabled { get; set; }
    public double MonitorLevelDecibels { get; set; }
    /// <summary>
    /// This is always the configured value; miniaudio treats a requested period as a hint, and the
    /// backend may settle on another size.
    /// </summary>
    public int EffectiveBufferMilliseconds => _configuration.BufferMilliseconds;

    public void Initialize(ISampleProvider source)
    {
        ArgumentNullException.ThrowIfNull(source);
        ObjectDisposedException.ThrowIf(_disposed, this);
        Interlocked.Increment(ref _renderGeneration);
        _source = source;
        _state = AudioOutputState.Stopped;
    }

    public void Initialize(IWaveProvider source) => Initialize(source.ToSampleProvider());

    public void Play()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_source is null || _state == AudioOutputState.Playing) return;
        var source = _source;
        int generation = Interlocked.Increment(ref _renderGeneration);
        _state = AudioOutputState.Playing;
        new Thread(() => Render(source, generation)) { IsBackground = true, Name = "Virtual audio output", Priority = ThreadPriority.Highest }.Start();
    }

    public void Pause() => Halt(AudioOutputState.Paused);
    public void Stop() => Halt(AudioOutputState.Stopped);

    private void Halt(AudioOutputState state)
    {
        if (_state == AudioOutputState.Stopped) return;
        // As a device stop does, this returns once no render callback runs: no read follows it.
        lock (_readGate) Interlocked.Increment(ref _renderGeneration);
        _state = state;
    }

    public void StartCapture()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_captureRequested) throw new InvalidOperationException("This audio output was opened without capture.");
        if (_capturing) throw new InvalidOperationException("Audio capture is already active.");
        int generation = Interlocked.Increment(ref _captureGeneration);
        _capturing = true;
        new Thread(() => Capture(generation)) { IsBackground = true, Name = "Virtual audio input", Priority = ThreadPriority.Highest }.Start();
    }

    public void StopCapture()
    {
        _capturing = false;
        Interlocked.Increment(ref _captureGeneration);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CaptureData = null;
        CaptureStopped = null;
        StopCapture();
        Interlocked.Increment(ref _renderGeneration);
        _state = AudioOutputState.Stopped;
        lock (_wavGate)
        {
            if (_wav is null) return;
            _wav.Dispose();
            _wav = null;
            Volatile.Write(ref _wavClaimed, 0);
        }
    }

    private void Render(ISampleProvider source, int generation)
    {
        var format = source.WaveFormat;
        int channels = format.Channels, frames = Math.Max(1, format.SampleRate / BlocksPerSecond);
        var buffer = new float[frames * channels];
        long start = Stopwatch.GetTimestamp(), block = 0;
        long ahead = Math.Max(0, (_configuration.BufferFrames > 0
            ? VirtualAudioDevice.Ticks(_configuration.BufferFrames, _configuration.SampleRate)
            : VirtualAudioDevice.Ticks(_configuration.BufferMilliseconds, 1000)) - VirtualAudioDevice.Ticks(frames, format.SampleRate) / 2);
        while (Volatile.Read(ref _renderGeneration) == generation)
        {
            long due = start + VirtualAudioDevice.Ticks(block * frames, format.SampleRate);
            long wait = due - ahead - Stopwatch.GetTimestamp();
            if (wait > 0) { Thread.Sleep(TimeSpan.FromSeconds(wait / (double)Stopwatch.Frequency)); continue; }
            // After a stall of more than a fifth of a second beyond the buffer, the clock restarts
            // from now rather than racing to catch up, so the blocks that were due are never
            // rendered.
            if (-wait - ahead > Stopwatch.Frequency / 5) { start = Stopwatch.GetTimestamp(); block = 0; due = start; }
            lock (_readGate)
            {
                if (Volatile.Read(ref _renderGeneration) != generation) return;
                int read;
                try { read = source.Read(buffer, 0, buffer.Length); }
                catch (Exception exception)
                {
                    // Like a device whose render callback failed: the output stops and Play may retry.
                    Trace.TraceError("Virtual audio output stopped: {0}", exception);
                    // The compare-exchange ends playback only if no Play, Halt or Dispose has
                    // moved the generation on since this thread started.
                    if (Interlocked.CompareExchange(ref _renderGeneration, generation + 1, generation) == generation) _state = AudioOutputState.Stopped;
                    return;
                }
                if (read < buffer.Length) Array.Clear(buffer, Math.Max(0, read), buffer.Length - Math.Max(0, read));
            }
            MixMonitor(buffer);
            _device.Render(due, buffer, frames, channels, format.SampleRate);
            WriteWav(buffer, format);
            ++block;
        }
    }

    private void Capture(int generation)
    {
        // Capture always runs at the configured rate and channel count, whatever the source format
        // being rendered.
        int rate = _configuration.SampleRate, channels = (int)_configuration.ChannelMode, frames = rate / BlocksPerSecond;
        long start = Stopwatch.GetTimestamp(), block = 0;
        Exception? failure = null;
        try
        {
            while (Volatile.Read(ref _captureGeneration) == generation)
            {
                long packetStart = start + VirtualAudioDevice.Ticks(block * frames, rate);
                long wait = start + VirtualAudioDevice.Ticks((block + 1) * frames, rate) - Stopwatch.GetTimestamp();
                if (wait > 0) { Thread.Sleep(TimeSpan.FromSeconds(wait / (double)Stopwatch.Frequency)); continue; }
                var samples = new float[frames * channels];
                _device.Capture(packetStart, samples, frames, channels, rate);
                ++block;
                CaptureData?.Invoke(this, new AudioCapturePacket(samples, rate, channels, packetStart, Stopwatch.Frequency));
                if (MonitoringEnabled) Monitor(samples, rate, channels);
            }
        }
        catch (Exception exception)
        {
            // Any exception ends capture, and CaptureStopped receives it as the failure; a stop
            // asked for by StopCapture or Dispose reports null.
            failure = exception;
        }
        if (Interlocked.CompareExchange(ref _captureGeneration, generation + 1, generation) == generation) _capturing = false;
        CaptureStopped?.Invoke(this, new AudioCaptureStoppedEventArgs(failure));
    }

    /// <summary>Queues captured input to be heard on this output at <see cref="MonitorLevelDecibels"/>.</summary>
    internal void Monitor(float[] samples, int sampleRate, int channels)
    {
        var format = _source?.WaveFormat;
        if (format is null || _state != AudioOutputState.Playing) return;
        float gain = (float)Math.Pow(10, Math.Clamp(MonitorLevelDecibels, -60, 0) / 20);
        int frames = samples.Length / Math.Max(1, channels);
        // Monitoring resamples by picking the nearest earlier input frame, with no filtering;
        // input channels past the output's count are dropped, and the last input channel fills any
        // extra output channels.
        int outputFrames = (int)((long)frames * format.SampleRate / sampleRate);
        int limit = Math.Max(format.SampleRate / 2, format.SampleRate * _configuration.BufferMilliseconds * 4 / 1000) * format.Channels;
        lock (_monitor)
        {
            for (int frame = 0; frame < outputFrames; ++frame)
            {
                int from = (int)((long)frame * sampleRate / format.SampleRate) * channels;
                for (int channel = 0; channel < format.Channels; ++channel)
                    _monitor.Enqueue(samples[from + Math.Min(channel, channels - 1)] * gain);
            }
            while (_monitor.Count > limit) _monitor.Dequeue();
        }
    }

    private void MixMonitor(float[] buffer)
    {
        lock (_monitor)
            for (int index = 0; index < buffer.Length && _monitor.Count > 0; ++index)
                buffer[index] += _monitor.Dequeue();
    }

    private void WriteWav(float[] buffer, WaveFormat format)
    {
        lock (_wavGate)
        {
            if (_wav is null)
            {
                if (_disposed || _wavUnavailable ||
                    Environment.GetEnvironmentVariable("MELBEFEN_VIRTUAL_DEVICE_WAV") is not { Length: > 0 } path) return;
                // The first output of the process that plays owns the file; others render without writing it.
                if (Interlocked.CompareExchange(ref _wavClaimed, 1, 0) != 0) { _wavUnavailable = true; return; }
                try { _wav = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    Trace.TraceError("Virtual audio output cannot write {0}: {1}", path, exception.Message);
                    _wavUnavailable = true;
                    Volatile.Write(ref _wavClaimed, 0);
                    return;
                }
            }
            if (_wav.WaveFormat.SampleRate != format.SampleRate || _wav.WaveFormat.Channels != format.Channels) return;
            _wav.WriteSamples(buffer, 0, buffer.Length);
            _wav.Flush();
        }
    }
}

/*
 * Runs audio capture in a child process started with the helper switch and the configuration as
 * arguments. A background thread reads the helper's binary records from its stdout, raises each
 * packet as CaptureData, and, when monitoring is on, feeds the packet to the in-process output.
 * Play, Pause, Stop and Initialize pass straight to that in-process output. StartCapture sets
 * _helper and _capturing, and StopCapture asks the helper to stop through stdin. Receive is the
 * one place that disposes the helper, clears _helper and raises CaptureStopped. Dispose detaches
 * both event handlers before it stops anything, waits for the helper, then disposes the output.
 */
using System.Diagnostics;
using MelbeFen.Audio.SoundTouch;
using NAudio.Wave;

namespace MelbeFen.Platform.Mac;

/// <summary>
/// Captures in a helper process (<paramref name="executablePath"/> <c>--mac-capture-helper</c>, see
/// <see cref="MacCaptureHelper"/>) so that a failing device driver cannot close the editor; its packets
/// arrive over the helper's stdout and are raised here. Playback and monitoring stay in this process.
/// </summary>
public sealed class IsolatedMiniAudioCapture(string executablePath, AudioDeviceConfiguration configuration) : IAudioOutput, IAudioCaptureEndpoint
{
    /// <summary>
    /// Validated once here, so the helper's arguments and EffectiveBufferMilliseconds both use the
    /// checked configuration.
    /// </summary>
    private readonly AudioDeviceConfiguration _configuration = configuration.Validate();
    /// <summary>
    /// Capture runs only in the helper, which asks for loopback capture; this output only plays and
    /// monitors.
    /// </summary>
    private readonly MiniAudioOutput _output = new(configuration, requestLoopbackCapture: false);
    private Process? _helper;
    /// <summary>
    /// Written by the Receive thread and read from caller threads, hence volatile.
    /// </summary>
    private volatile bool _capturing;
    private bool _disposed;

    public event EventHandler<AudioCapturePacket>? CaptureData;
    public event EventHandler<AudioCaptureStoppedEventArgs>? CaptureStopped;
    public AudioOutputState State => _output.State;
    public bool IsCapturing => _capturing;
    public bool MonitoringEnabled { get; set; }
    public int EffectiveBufferMilliseconds => _configuration.BufferMilliseconds;

    public double MonitorLevelDecibels
    {
        get => _output.MonitorLevelDecibels;
        set => _output.MonitorLevelDecibels = value;
    }

    public void Initialize(ISampleProvider source) => _output.Initialize(source);
    public void Initialize(IWaveProvider source) => _output.Initialize(source);
    public void Play() => _output.Play();
    public void Pause() => _output.Pause();
    public void Stop() => _output.Stop();

    public void StartCapture()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // _helper stays set until Receive clears it after the helper has exited, so a StartCapture
        // right after StopCapture throws until then.
        if (_helper is not null) throw new InvalidOperationException("Audio capture is already active.");
        // stdin carries the stop command; stdout carries the binary packet records.
        var start = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        foreach (var argument in MacCaptureHelper.Arguments(_configuration)) start.ArgumentList.Add(argument);
        var helper = Process.Start(start) ?? throw new InvalidOperationException("The capture helper did not start.");
        _helper = helper;
        _capturing = true;
        // Receive gets the local process, so it works on this helper even after _helper changes; a
        // background thread does not keep the process alive.
        new Thread(() => Receive(helper)) { IsBackground = true, Name = "Isolated audio capture" }.Start();
    }

    public void StopCapture()
    {
        // Cleared first so IsCapturing reads false at once; Receive clears it again when the
        // helper ends.
        _capturing = false;
        var helper = _helper;
        if (helper is null) return;
        try
        {
            helper.StandardInput.WriteLine(MacCaptureHelper.StopCommand);
            // Closing stdin ends the helper's read loop even when it does not recognise the stop
            // line.
            helper.StandardInput.Close();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            // The helper has already ended; Receive reports how.
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Detached first, so packets or a stop that Receive raises during shutdown find no
        // handlers.
        CaptureData = null;
        CaptureStopped = null;
        var helper = _helper;
        StopCapture();
        try
        {
            // Gives the helper five seconds to finish after the stop request before killing it.
            if (helper is not null && !helper.WaitForExit(TimeSpan.FromSeconds(5))) helper.Kill();
        }
        catch (InvalidOperationException)
        {
            // Receive has already seen the helper end.
        }
        _output.Dispose();
    }

    private void Receive(Process helper)
    {
        Exception? failure = null;
        try
        {
            // The loop ends on a stop record, where ReadRecord returns null; a stream that ends
            // early throws EndOfStreamException, an IOException handled below.
            using var reader = new BinaryReader(helper.StandardOutput.BaseStream);
            string? message;
            while (MacCaptureHelper.ReadRecord(reader, out message) is { } packet)
            {
                CaptureData?.Invoke(this, packet);
                if (MonitoringEnabled) _output.Monitor(packet.Samples, packet.SampleRate, packet.Channels);
            }
            // An empty message marks a normal end; any other text is the helper's reported
            // failure.
            if (message is { Length: > 0 }) failure = new IOException("Audio capture failed: " + message);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            failure = new IOException("The audio capture helper ended unexpectedly.", exception);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        if (!helper.WaitForExit(TimeSpan.FromSeconds(5))) helper.Kill();
        // The exit code is consulted only when no failure was recorded from the stream itself.
        if (failure is null && helper.ExitCode != 0) failure = new IOException($"The audio capture helper ended with code {helper.ExitCode}.");
        helper.Dispose();
        _capturing = false;
        // Clears _helper only if it still refers to this helper, so a newer helper is never
        // forgotten.
        Interlocked.CompareExchange(ref _helper, null, helper);
        // Raised after the state is cleared, so a handler can start capture again.
        CaptureStopped?.Invoke(this, new AudioCaptureStoppedEventArgs(failure));
    }
}

/*
 * Wraps one PlaybackSession, which is created lazily on the first Open, using the Windows output
 * factory on Windows and the Mac factory elsewhere. Every other member forwards to the session,
 * and while no session exists it does nothing or returns zero or empty. Volume and mute are
 * remembered, so a session created later starts with the last values.
 */
using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Free;

/// <summary>
/// One-file playback for Free: the Pro playback session without stems, recording or mixer.
/// </summary>
public sealed class FreePlaybackService : IDisposable
{
    /// <summary>
    /// Guards only creation and disposal of the session; the forwarding members read _session
    /// without it.
    /// </summary>
    private readonly object _gate = new();
    private PlaybackSession? _session;
    private double _volume = 100;
    private bool _muted;

    public long PositionMilliseconds
    {
        get => _session?.PositionMilliseconds ?? 0;
        set { if (_session is { } session) session.PositionMilliseconds = value; }
    }

    public long LengthMilliseconds => _session?.LengthMilliseconds ?? 0;
    public IReadOnlyList<float> WaveformPeaks => _session?.WaveformPeaks ?? [];
    public bool IsPlaying => _session?.State == AudioOutputState.Playing;

    /// <summary>Imports the file (call on a worker thread); the current track keeps playing if this fails.</summary>
    public void Open(string path) => EnsureSession().Open(path, stopPlayback: true);

    public void Play() => _session?.Play();
    public void Pause() => _session?.Pause();
    public void Stop() => _session?.Stop();
    public void SetProcessing(double speed, int semitones) => _session?.SetProcessing(speed, semitones);
    public void SetVolume(double volume, bool muted)
    {
        (_volume, _muted) = (volume, muted);
        _session?.SetVolume(volume, muted);
    }

    /// <summary>
    /// The loop is enabled only when it is requested and its end lies after its start. For example,
    /// start 5000 and end 5000 disables it.
    /// </summary>
    public void SetLoop(long startMilliseconds, long endMilliseconds, bool enabled) =>
        _session?.SetLoop(enabled && endMilliseconds > startMilliseconds, startMilliseconds, endMilliseconds);
    public void EnforceLoop() => _session?.EnforceLoop();

    public void Dispose()
    {
        lock (_gate)
        {
            _session?.Dispose();
            _session = null;
        }
    }

    private PlaybackSession EnsureSession()
    {
        lock (_gate)
        {
            if (_session is null)
            {
                _session = CreateDefaultSession();
                // Applies the remembered volume, because SetVolume calls made before the first
                // Open had no session to reach.
                _session.SetVolume(_volume, _muted);
            }
            return _session;
        }
    }

    private static PlaybackSession CreateDefaultSession() =>
        new(new NormalizedAudioImporter(),
            OperatingSystem.IsWindows()
                ? new Platform.Windows.WasapiAudioOutputFactory()
                : new Platform.Mac.MiniAudioOutputFactory(requestLoopbackCapture: false));
}

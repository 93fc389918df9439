/*
 * Immutable record holding a path, audio device settings, recording minutes and an optional
 * stop-after limit.
 */
using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Desktop;

/// <summary>
/// Stop-after defaults to off, with a 300-second (five-minute) limit.
/// </summary>
public sealed record NewSongRecordingResult(
    string Path,
    AudioDeviceConfiguration Audio,
    int RecordingMinutes,
    bool StopAfterEnabled = false,
    int StopAfterSeconds = 300);

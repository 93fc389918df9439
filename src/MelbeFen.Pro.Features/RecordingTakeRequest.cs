/*
 * Bundles the inputs for capturing one take: source position, speed and pitch shift, output paths
 * and audio device settings.
 */
using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Pro.Features;

public sealed record RecordingTakeRequest(
    string SourcePath,
    string OutputDirectory,
    string FfmpegPath,
    long SourceStartFrame,
    double Speed,
    int Semitones,
    int Cents,
    AudioDeviceConfiguration Audio);

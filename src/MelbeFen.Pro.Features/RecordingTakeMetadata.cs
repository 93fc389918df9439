/*
 * Records the settings, audio format and output files of one captured take, with its length
 * derived from the captured frame count.
 */
namespace MelbeFen.Pro.Features;

public sealed record RecordingTakeMetadata(
    int SchemaVersion,
    string SourcePath,
    long SourceStartFrame,
    double CaptureSpeed,
    int CaptureSemitones,
    int CaptureCents,
    int SampleRate,
    int Channels,
    int BitDepth,
    long CapturedFrames,
    int LatencyCompensationMilliseconds,
    string MasterFile,
    string SynchronizedFile,
    DateTimeOffset CreatedUtc)
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Rounds frames to milliseconds: 96000 frames at 48000 Hz gives 2000.
    /// </summary>
    public long DurationMilliseconds => (long)Math.Round(CapturedFrames * 1000.0 / SampleRate);
}

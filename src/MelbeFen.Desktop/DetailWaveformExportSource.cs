/*
 * Describes the file a detail-waveform loop export reads from, the label it shows and the WAV file
 * name it suggests. One factory exists for each lane: main sample, stem, or audio-only lane. Only
 * the audio lane sets a timeline offset and a duration, which TryMapTimelineLoop uses to turn a
 * visible loop into the source's own milliseconds and to reject loops outside it.
 */
using System;
using System.IO;

namespace MelbeFen.Desktop;

/// <summary>Immutable source contract for explicit detail-waveform WAV exports.</summary>
internal sealed record DetailWaveformExportSource(
    string SourcePath,
    string DisplayName,
    string SuggestedFileName,
    long TimelineOffsetMilliseconds = 0,
    long? SourceDurationMilliseconds = null)
{
    /// <summary>Whether the exact source bytes are currently available to export.</summary>
    public bool IsAvailable => File.Exists(SourcePath);

    /// <summary>Maps a visible timeline loop into source-local coordinates.</summary>
    public bool TryMapTimelineLoop(long timelineStart, long timelineEnd, out long sourceStart, out long sourceEnd)
    {
        sourceStart = timelineStart - TimelineOffsetMilliseconds;
        sourceEnd = timelineEnd - TimelineOffsetMilliseconds;
        // Example: with offset 2000 and duration 10000, the timeline loop 3000–5000 maps to
        // 1000–3000 and succeeds. The loop 1500–5000 gives a start of -500 and fails, as do an end
        // past 10000 and an empty or reversed loop. Without a duration, only the lower bound and
        // the order are checked. The out values are set even when the method returns false.
        return sourceStart >= 0 && sourceEnd > sourceStart && (!SourceDurationMilliseconds.HasValue || sourceEnd <= SourceDurationMilliseconds.Value);
    }

    /// <summary>Creates the contract for the main sample.</summary>
    public static DetailWaveformExportSource ForMain(string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        return new(
            sourcePath,
            "Main",
            Path.GetFileNameWithoutExtension(sourcePath) + "-loop.wav");
    }

    /// <summary>Creates the contract for a known stem lane.</summary>
    public static DetailWaveformExportSource ForStem(string trackPath, string stemName, string stemPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(trackPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(stemName);
        ArgumentException.ThrowIfNullOrWhiteSpace(stemPath);
        // Only the six listed lanes are accepted, ignoring case and surrounding whitespace, and
        // "vocal" is folded into "vocals" for the file name. The display name keeps the caller's
        // original spelling.
        var stem = stemName.Trim().ToLowerInvariant() switch
        {
            "vocal" or "vocals" => "vocals",
            "drums" => "drums",
            "bass" => "bass",
            "guitar" => "guitar",
            "piano" => "piano",
            "other" => "other",
            _ => throw new ArgumentOutOfRangeException(nameof(stemName), stemName, "Unsupported stem lane.")
        };
        return new(
            stemPath,
            stemName,
            Path.GetFileNameWithoutExtension(trackPath) + "-" + stem + "-loop.wav");
    }

    /// <summary>Creates the contract for the separate audio-only lane with its timeline offset.</summary>
    public static DetailWaveformExportSource ForAudio(
        string trackPath,
        string audioPath,
        long timelineOffsetMilliseconds,
        long sourceDurationMilliseconds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(trackPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(audioPath);
        // A negative duration is clamped to zero, which makes every later loop mapping fail
        // because the end must exceed a non-negative start.
        return new(
            audioPath,
            "Audio",
            Path.GetFileNameWithoutExtension(trackPath) + "-audio-loop.wav",
            timelineOffsetMilliseconds,
            Math.Max(0, sourceDurationMilliseconds));
    }
}

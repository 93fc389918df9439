/*
 * Defines the stored desktop preferences, a track-end choice and a per-device latency calibration
 * record. Default builds one shared instance at type initialization with a dark scheme, a disabled
 * Flat equalizer and 665 by 572 preference window size. It also copies
 * PreferenceDefaults.StemColors into a case-insensitive dictionary and sets an output-device
 * configuration at 48000 Hz, 24-bit mono. Its calibration dictionary starts empty, and every other
 * optional member keeps its parameter default.
 */
using System;
using System.Collections.Generic;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

/// <summary>What playback does when a track ends (the number is persisted; later names share earlier roles).</summary>
public enum TrackEndBehavior
{
    /// <summary>
    /// Replay, LoopTrack and PlaySelectedSong all equal 0, so a switch can case only one of these
    /// names; duplicate label values do not compile.
    /// </summary>
    Replay = 0,
    PlayNextInPlaylist = 1,
    /// <summary>
    /// Stop has no alias, so 2 is the only value here with a single name.
    /// </summary>
    Stop = 2,
    /// <summary>
    /// This is an alias and not a new value, so storing the name instead of the number would not
    /// record which of the three was chosen.
    /// </summary>
    LoopTrack = Replay,
    PlaySelectedSong = Replay,
    /// <summary>
    /// PlayNext and FollowSelection both resolve to 1, so any check against either also matches
    /// PlayNextInPlaylist.
    /// </summary>
    PlayNext = PlayNextInPlaylist,
    FollowSelection = PlayNextInPlaylist
}

/// <summary>A latency calibration result for one audio device configuration.</summary>
public sealed record AudioLatencyCalibration(
    string ConfigurationKey,
    int CompensationMilliseconds,
    double Confidence,
    DateTimeOffset MeasuredUtc);

/// <summary>Persisted user preferences for the desktop host.</summary>
public sealed record DesktopPreferences(
    string StemStoragePath,
    string ColorScheme,
    IReadOnlyDictionary<string, string> StemColors,
    bool DefaultEqualizerEnabled,
    string DefaultEqualizerPreset,
    double PreferencesWidth = 665,
    double PreferencesHeight = 572,
    int? PreferencesX = null,
    int? PreferencesY = null,
    TrackEndBehavior EndBehavior = TrackEndBehavior.Replay,
    AudioDeviceConfiguration? AudioDevices = null,
    int NewSongRecordingMinutes = 5,
    double MasterVolume = 100,
    bool MasterMuted = false,
    IReadOnlyDictionary<string, AudioLatencyCalibration>? AudioLatencyCalibrations = null,
    IReadOnlyList<string>? RecentFiles = null,
    IReadOnlyList<string>? RecentPlaylists = null,
    bool NewSongStopAfterEnabled = false,
    int? NewSongStopAfterSeconds = null,
    StemFileFormat StemFileFormat = StemFileFormat.Wav,
    string? IgnoredUpdateVersion = null,
    int IgnoredUpdateRevision = 0,
    string? BetaDiscoveryVersion = null,
    int BetaDiscoveryRevision = 0,
    string? ProDiscoveryVersion = null,
    int ProDiscoveryRevision = 0)
{
    /// <summary>Gets the default desktop preferences.</summary>
    public static DesktopPreferences Default { get; } = new(
        PreferenceDefaults.StemStoragePath,
        "Dark",
        new Dictionary<string, string>(PreferenceDefaults.StemColors, StringComparer.OrdinalIgnoreCase),
        false,
        "Flat",
        665,
        572,
        AudioDevices: new AudioDeviceConfiguration(
            AudioBackendKind.OutputDevice,
            null,
            null,
            AudioSourceKind.PlaybackMonitor,
            RecordingChannelMode.Mono,
            48000,
            PcmBitDepth.Bits24),
        AudioLatencyCalibrations: new Dictionary<string, AudioLatencyCalibration>());
}

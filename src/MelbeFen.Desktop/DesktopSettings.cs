/*
 * Holds the desktop app's playback, equalizer, layout, stem and recent-file settings as one
 * immutable record, and every parameter has a default, so new DesktopSettings() gives a full set.
 */
using System.Collections.Generic;

namespace MelbeFen.Desktop;

/// <summary>
/// Record equality compares the array, list and dictionary members by reference, and these
/// collections default to null, so code that reads them must handle null.
/// </summary>
public sealed record DesktopSettings(
    double Speed = 1.0,
    int Semitones = 0,
    int Cents = 0,
    double Volume = 100.0,
    bool Muted = false,
    double MasterPan = 0.0,
    bool FollowPlayhead = true,
    bool CompactLayout = false,
    bool EqualizerEnabled = false,
    string EqualizerPreset = "Flat",
    double[]? EqualizerGains = null,
    Dictionary<string, MelbeFen.Pro.Features.DesktopTrackState>? TrackSettings = null,
    string? StemStorageRoot = null,
    bool DefaultEqualizerEnabled = false,
    string DefaultEqualizerPreset = "Flat",
    List<string>? RecentFiles = null,
    bool CompactPlaylist = false,
    Dictionary<string, string>? StemColors = null)
{
}

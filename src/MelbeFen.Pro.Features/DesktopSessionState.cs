/*
 * Holds one desktop session snapshot as an immutable record: playlist and selection, loaded track,
 * per-track state, window geometry for full and compact modes, and dashboard card layouts.
 */
using System.Collections.Generic;

namespace MelbeFen.Pro.Features;

/// <summary>
/// Record equality compares the list and dictionary members by reference, so two states with equal
/// contents but separate collections are unequal.
/// </summary>
public sealed record DesktopSessionState(
    IReadOnlyList<string> Playlist,
    int SelectedIndex,
    string? LoadedTrackPath,
    string? PlaylistPath,
    bool PlaylistIsDirty,
    IReadOnlyDictionary<string, DesktopTrackState> Tracks,
    double WindowWidth = 1240,
    double WindowHeight = 790,
    bool CompactApplication = false,
    int? WindowX = null,
    int? WindowY = null,
    bool CompactPlaylist = false,
    double CompactWindowWidth = 760,
    double CompactWindowHeight = 300,
    int? CompactWindowX = null,
    int? CompactWindowY = null,
    IReadOnlyList<DashboardCardState>? DashboardCards = null,
    IReadOnlyDictionary<string, DashboardCardState[]>? SavedDashboardViews = null,
    int SchemaVersion = 0,
    bool ExternalControlsTargetSelectedLane = false);

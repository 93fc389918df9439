/*
 * Keeps one JSON session file in the given application data directory. Load and Save both run
 * inside SettingsBackupService.WithSettingsAccess for that same path. Load falls back to a default
 * state when the file is missing, empty of content, unreadable or not valid JSON. Otherwise it
 * rebuilds the state: playlist paths are resolved, filtered to existing files and deduplicated,
 * track settings are clamped by Validate, and cards are cleaned by ValidateCards. Save writes a
 * temporary file and then moves it over the real one, and never validates, so clamping happens
 * only on the next Load.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

/// <summary>Stores the desktop client's paths, settings and single repeat marker pair outside restricted install directories.</summary>
public sealed class DesktopSessionStore
{
    private const string FileName = "desktop-session.json";
    private readonly string _path;
    /// <summary>
    /// When true, Load lowers the window size minimums to 1. Otherwise the minimums are 1180x700
    /// for the normal window and 605x250 for the compact one.
    /// </summary>
    private readonly bool _allowSmallWindows;

    public DesktopSessionStore(string applicationDataDirectory, bool allowSmallWindows = false)
    {
        _path = Path.Combine(applicationDataDirectory, FileName);
        _allowSmallWindows = allowSmallWindows;
    }

    /// <summary>
    /// Reads the previous desktop session without letting a missing or damaged file stop the client from starting.
    /// </summary>
    public DesktopSessionState Load()
    {
        return SettingsBackupService.WithSettingsAccess(_path, () =>
        {
            // A first run has no file yet, so it gets the same defaults as a damaged file.
            if (!File.Exists(_path))
            {
                return Empty();
            }

            try
            {
                DesktopSessionState? state = JsonSerializer.Deserialize<DesktopSessionState>(File.ReadAllText(_path));
                // A file holding only the JSON literal null deserializes to null rather than
                // throwing.
                if (state is null)
                {
                    return Empty();
                }

                // Blank entries are dropped and the rest are made absolute. Entries whose file no
                // longer exists are removed, and duplicates under the file-system comparer keep
                // their first position.
                string[] playlist = state.Playlist
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(Path.GetFullPath)
                    .Where(File.Exists)
                    .Distinct(FileSystemPathComparer.Instance)
                    .ToArray();
                // The loaded track is kept only while its file exists. It does not have to appear
                // in the playlist.
                string? loadedPath = state.LoadedTrackPath is not null && File.Exists(state.LoadedTrackPath)
                    ? Path.GetFullPath(state.LoadedTrackPath)
                    : null;
                var tracks = new Dictionary<string, DesktopTrackState>(FileSystemPathComparer.Instance);
                // Files written before schema version 2 need their stem flags reset once, during
                // the load that upgrades them.
                bool upgradingV1Stems = state.SchemaVersion < 2;
                foreach ((string trackPath, DesktopTrackState trackState) in state.Tracks ?? new Dictionary<string, DesktopTrackState>())
                {
                    if (string.IsNullOrWhiteSpace(trackPath))
                    {
                        continue;
                    }

                    try
                    {
                        // An ArgumentException or NotSupportedException thrown while handling one
                        // entry drops only that track, as the catches below show.
                        DesktopTrackState validatedTrackState = Validate(trackState);
                        if (upgradingV1Stems)
                        {
                            // During the upgrade, stems are switched off and only the first stem
                            // has mute and solo cleared; the other six keep their saved flags.
                            validatedTrackState = validatedTrackState with
                            {
                                StemsEnabled = false,
                                StemMix = validatedTrackState.StemMix
                                    .Select((stem, index) => index == 0
                                        ? stem with { Muted = false, Solo = false }
                                        : stem)
                                    .ToArray()
                            };
                        }

                        // Track keys are made absolute but, unlike playlist entries, are kept even
                        // if the file is gone. Two keys that resolve to the same path leave the
                        // later entry.
                        tracks[Path.GetFullPath(trackPath)] = validatedTrackState;
                    }
                    catch (ArgumentException)
                    {
                        // Ignore only the damaged persisted track state, preserving saved settings for other tracks.
                    }
                    catch (NotSupportedException)
                    {
                        // Ignore malformed persisted track state but preserve valid settings for other tracks.
                    }
                }

                // SelectedIndex is clamped to the surviving playlist. For example, a saved index
                // of 5 with 3 remaining files becomes 2, and an empty playlist gives -1. A saved
                // width of 900 becomes 1180 unless small windows are allowed. Setting
                // SchemaVersion to 2 here stops the stem upgrade from repeating. Saved view names
                // compare case-insensitively, and views with blank names are dropped.
                return state with
                {
                    Playlist = playlist,
                    SelectedIndex = playlist.Length == 0 ? -1 : Math.Clamp(state.SelectedIndex, 0, playlist.Length - 1),
                    LoadedTrackPath = loadedPath,
                    Tracks = tracks,
                    WindowWidth = Math.Max(_allowSmallWindows ? 1 : 1180, state.WindowWidth),
                    WindowHeight = Math.Max(_allowSmallWindows ? 1 : 700, state.WindowHeight),
                    CompactWindowWidth = Math.Max(_allowSmallWindows ? 1 : 605, state.CompactWindowWidth),
                    CompactWindowHeight = Math.Max(_allowSmallWindows ? 1 : 250, state.CompactWindowHeight),
                    DashboardCards = ValidateCards(state.DashboardCards),
                    SchemaVersion = 2,
                    SavedDashboardViews = (state.SavedDashboardViews ?? new Dictionary<string, DashboardCardState[]>())
                        .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                        .ToDictionary(
                            pair => pair.Key,
                            pair => ValidateCards(pair.Value).ToArray(),
                            StringComparer.OrdinalIgnoreCase)
                };
            }
            catch (IOException)
            {
                // Read failures, permission problems and malformed JSON all fall back to defaults
                // so startup continues.
                return Empty();
            }
            catch (JsonException)
            {
                return Empty();
            }
            catch (UnauthorizedAccessException)
            {
                return Empty();
            }
        });
    }

    /// <summary>
    /// Atomically persists the current session so a crash during saving cannot leave a partial JSON file.
    /// </summary>
    public void Save(DesktopSessionState state)
    {
        SettingsBackupService.WithSettingsAccess(_path, () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The temporary file sits beside the target, so the move replaces the old file in one
            // step. A crash mid-write leaves the previous session intact.
            string temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state with { SchemaVersion = 2 }, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, _path, overwrite: true);
        });
    }

    /// <summary>
    /// Keeps persisted track settings inside the ranges supported by the audio engine.
    /// </summary>
    private static DesktopTrackState Validate(DesktopTrackState state)
    {
        // Loop points are only floored at 0; the end is not checked against the start. Speed 3.5
        // becomes 2.0. An unknown preset name reverts to Flat. Equalizer gains must number exactly
        // seven, otherwise all seven reset to 0 dB. The same all-or-nothing rule applies to the
        // seven stems, which otherwise reset to volume 100, centred, gain 1.0. Any gain that is
        // non-finite or not positive becomes 1.0, and a missing recording mix gets the same
        // neutral values.
        return state with
        {
            LoopStartMilliseconds = Math.Max(0, state.LoopStartMilliseconds),
            LoopEndMilliseconds = Math.Max(0, state.LoopEndMilliseconds),
            Speed = Math.Clamp(state.Speed, 0.20, 2.00),
            Semitones = Math.Clamp(state.Semitones, -12, 12),
            Cents = Math.Clamp(state.Cents, -100, 100),
            MasterPan = Math.Clamp(state.MasterPan, -1.0, 1.0),
            EqualizerPreset = new[] { "Flat", "Guitar Focus", "Vocal Reduce", "Bass Focus", "Treble Focus", "Custom" }.Contains(state.EqualizerPreset)
                ? state.EqualizerPreset
                : "Flat",
            EqualizerGains = state.EqualizerGains is { Length: 7 }
                ? state.EqualizerGains.Select(gain => Math.Clamp(gain, -12.0, 12.0)).ToArray()
                : new double[7],
            NormalizationGain = double.IsFinite(state.NormalizationGain) && state.NormalizationGain > 0
                ? state.NormalizationGain
                : 1.0,
            WaveformZoom = Math.Clamp(state.WaveformZoom, 1.0, 64.0),
            WaveformViewStartMilliseconds = Math.Max(0, state.WaveformViewStartMilliseconds),
            StemMix = state.StemMix is { Length: 7 }
                ? state.StemMix.Select(stem => stem with
                {
                    Volume = Math.Clamp(stem.Volume, 0, 100),
                    Pan = Math.Clamp(stem.Pan, -1, 1),
                    NormalizationGain = double.IsFinite(stem.NormalizationGain) && stem.NormalizationGain > 0
                        ? stem.NormalizationGain
                        : 1.0
                }).ToArray()
                : [.. Enumerable.Range(0, 7).Select(_ => new DesktopStemState(100, 0, false, false, false, 1.0))],
            RecordingMix = state.RecordingMix is null
                ? new DesktopRecordingState(100, 0, false, false, false, 1.0)
                : state.RecordingMix with
                {
                    Volume = Math.Clamp(state.RecordingMix.Volume, 0, 100),
                    Pan = Math.Clamp(state.RecordingMix.Pan, -1, 1),
                    NormalizationGain = double.IsFinite(state.RecordingMix.NormalizationGain) && state.RecordingMix.NormalizationGain > 0
                        ? state.RecordingMix.NormalizationGain
                        : 1.0
                }
        };
    }

    /// <summary>
    /// Removes damaged persisted cards and duplicate card keys without discarding the whole dashboard.
    /// </summary>
    private static IReadOnlyList<DashboardCardState> ValidateCards(IEnumerable<DashboardCardState>? cards)
    {
        // Cards with blank keys are removed, positions are floored at 0 and sizes at 90x54.
        // Duplicate keys are matched case-insensitively, and the last card wins at the position of
        // the key's first appearance. For example, keys a, B, A yield the second A followed by B.
        return (cards ?? [])
            .Where(card => !string.IsNullOrWhiteSpace(card.Key))
            .Select(card => card with
            {
                X = Math.Max(0, card.X),
                Y = Math.Max(0, card.Y),
                Width = Math.Max(90, card.Width),
                Height = Math.Max(54, card.Height)
            })
            .GroupBy(card => card.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToArray();
    }

    /// <summary>
    /// Fallback returned by every failure branch of Load, so callers never receive null. Its tracks
    /// dictionary uses the same path comparer as a successful load.
    /// </summary>
    private static DesktopSessionState Empty() => new(
        [],
        -1,
        null,
        null,
        false,
        new Dictionary<string, DesktopTrackState>(FileSystemPathComparer.Instance),
        1240,
        790,
        false,
        null,
        null,
        false,
        760,
        300,
        null,
        null,
        null,
        null,
        2,
        false);
}
